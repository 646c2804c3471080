/*
 * Defines the particulars carried by a sync message and the fixed message-type strings that label
 * messages.
 */
namespace CheopsWorkerService.Models
{
    public class SyncMessageParticulars
    {
        public string CheopsProjectId { get; set; }//is actually syvetia masterprojectid
        public int SyvetiaProjectId { get; set; }//is actually acuitesub projectid
        /// <summary>
        /// Nullable, so null stands for no previous sync date.
        /// </summary>
        public DateTime? LastSyncDate { get; set; }
    }

    public static class MessageType
    {
        /// <summary>
        /// These are static mutable fields, not constants, so they cannot serve as switch case
        /// labels and any code can reassign them at run time.
        /// </summary>
        public static string SyncAvailableProjects = "syncAvailableProjects";
        public static string GetAvailableProjects = "getAvailableProjects";
        public static string GetAvailableFields = "getAvailableFields";
        public static string SyncProjectCosts = "syncProjectCosts";
        public static string SyncRiskOpportunities = "syncRiskOpportunities";
        public static string TestConnection = "testConnection";
        public static string TriggerUpdate = "triggerUpdate";
        public static string Response = "response";
    }
}
