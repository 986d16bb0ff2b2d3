/*
 * Broadcast policy settings: two on/off switches plus two modes kept as plain strings, with
 * identity, description and extra JSON data inherited from Policy.
 */
using Newtonsoft.Json;
using System;

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class BroadcastPolicy : Policy
    {
        public bool AllowBroadcastScheduling { get; set; }

        public bool AllowBroadcastTranscription { get; set; }

        public String BroadcastAttendeeVisibilityMode { get; set; }

        public String BroadcastRecordingMode { get; set; }
    }
}
