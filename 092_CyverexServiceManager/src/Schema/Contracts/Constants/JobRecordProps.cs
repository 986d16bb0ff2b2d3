/*
 * Property-name strings on job records; JobParameters maps to the plain name "parameters".
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class JobRecordProps
    {
        public const string JobParameters = "parameters";

        public const string Alerts = "alerts";

        public const string ProducedChanges = "producedChanges";

        public const string Actions = "actions";
    }
}
