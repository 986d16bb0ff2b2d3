/*
 * Records timed steps of a session start-up and turns them into JSON with Newtonsoft.Json. A
 * caller creates InitSessionPerfMetrics, which captures the current process id and the local time
 * zone offset, then calls Add once per step with its start and stop times, and finally calls
 * ToJson. Each InitSessionPerfMetric hides its raw DateTime values from JSON and exposes them as
 * UTC strings in the "u" format, plus a duration in seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common
{
    public class InitSessionPerfMetric
    {
        [JsonIgnore]
        public DateTime StartTime { get; set; }
        [JsonIgnore]
        public DateTime StopTime { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("start")]
        public string Start { get { return StartTime.ToUniversalTime().ToString("u"); } }

        [JsonProperty("stop")]
        public string Stop { get { return StopTime.ToUniversalTime().ToString("u"); } }

        [JsonProperty("duration")]
        public string Duration { get { return $"{(StopTime - StartTime).TotalSeconds}"; } }

    }

    public class InitSessionPerfMetrics
    {
        [JsonProperty("pid")]
        public int Pid { get; set; }

        [JsonProperty("timezone")]
        public string Timezone { get; set; }

        [JsonProperty("stats")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<InitSessionPerfMetric>))]
        public List<InitSessionPerfMetric> Stats { get; set; }

        public InitSessionPerfMetrics()
        {
            Stats = new List<InitSessionPerfMetric>();
            Pid = Process.GetCurrentProcess().Id;

            // BaseUtcOffset ignores daylight saving, so a zone two hours ahead of UTC reports
            // "02:00:00" all year.
            Timezone = TimeZoneInfo.Local.BaseUtcOffset.ToString();
        }

        public void Add(string id, string message, DateTime start, DateTime stop)
        {
            Stats.Add(new InitSessionPerfMetric() { Id = id, Message = message, StartTime = start, StopTime = stop });
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
