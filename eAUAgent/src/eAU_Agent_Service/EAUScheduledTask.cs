namespace eAU_Agent_Service
{
    /// <summary>
    /// A task that the agent runs on its interval.
    /// </summary>
    public abstract class EAUScheduledTask
    {
        protected string name;

        public string Name
        {
            get { return name; }
        }

        public abstract void ExecuteTask();
    }
}
