using System;
using Sentry;


namespace VRSketch4
{
    /* The console side of the app: crash reporting is set up here, at the very start. */
    public static class ConsoleScreen
    {
        static bool sentry_initialized;

        /* The Sentry SDK is started without a DSN: breadcrumbs are kept in memory and nothing
         * is ever sent anywhere. */
        public static void InitializeSentry()
        {
            if (sentry_initialized)
                return;
            sentry_initialized = true;
            SentrySdk.Init(options =>
            {
                options.Dsn = "";
                options.Release = "vrsketch@" + UnityEngine.Application.version;
            });
        }
    }
}
