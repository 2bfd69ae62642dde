namespace SensoryProfileAssessment.WinForm.Helpers
{
    /// <summary>
    /// The program's version as the upgrade check and the about screen show it, e.g. "1.0.0.0".
    /// </summary>
    public static class ApplicationVersionHelper
    {
        public static string GetAssemblyVersion()
        {
            return typeof(ApplicationVersionHelper).Assembly.GetName().Version.ToString();
        }
    }
}
