namespace VikingColonies.Core
{
    /// <summary>The hut page's boxes: the worker, job, level and building panels with their bodies and buttons, and the reply line.</summary>
    public struct HutBoxes
    {
        public UiBox Reply;
        public UiBox Worker, WorkerBody, Hire, Fire, AutoHire, Recall;
        public UiBox Job, JobBody;
        public UiBox[] JobButtons;
        public UiBox Level, LevelBody, Upgrade;
        public UiBox Building, BuildingBody, Build, TakeDown;
    }
}
