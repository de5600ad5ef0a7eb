namespace dradaria.agent.ReactiveManagement
{
        public enum StartupType
        {
            None,
            Registry,
            Folder
        }
}
