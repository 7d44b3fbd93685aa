/*
 * Routes logging and shutdown requests to the static LogInfo, LogError and ForceShutdown methods
 * of the application class, so callers here need no reference to it.
 */
namespace App.Calibration
{
    public static class Logger
    {
        public static void Log(string message)
        {
            ShoulderSurfingApp.Commercial.App.LogInfo(message);
        }

        public static void LogException(string message, System.Exception ex)
        {
            ShoulderSurfingApp.Commercial.App.LogError(message, ex);
        }

        public static void ForceShutdown()
        {
            ShoulderSurfingApp.Commercial.App.ForceShutdown();
        }
    }
}
