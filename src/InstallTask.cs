/*
 * Record for one install step: a name, a description and one parameter, plus Done and Success
 * flags that start false and a LastReason text.
 */
namespace CSInstaller
{
    public class InstallTask
    {
        public InstallTask(string Name, string Desc, string Para1)
        {
            TaskName = Name;
            TaskDesc = Desc;
            TaskPara1 = Para1;
            Done = false;
            Success = false;
        }

        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        public string TaskPara1 { get; set; }

        public bool Done { get; set; }
        public bool Success { get; set; }
        public string LastReason { get; set; }
    }
}
