/*
 * Holds a project's code and name, both nullable strings with no further rules.
 */
namespace CheopsWorkerService.Models.CheopsDb
{
    public class CheopsProject
    {
        public string? Project_Code { get; set; }
        public string? Project_Name { get; set; }
    }
}
