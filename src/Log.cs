/*
 * Writes prefixed messages to the Unity log and reports each error call site once until ResetScene
 * clears the record.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace VolumetricsPerformance
{
    internal static class Log
    {
        internal const string Prefix = "[VolumetricsPerformance] ";

        internal static void Info(string message)
        {
            UnityEngine.Debug.Log(Prefix + message);
        }

        internal static void Warn(string message)
        {
            UnityEngine.Debug.LogWarning(Prefix + message);
        }

        // One Debug.LogError per site until ResetScene is called.
        internal static void Error(string where, Exception e)
        {
            try
            {
                // A null or empty site becomes "unknown", so all such errors share one slot.
                if (string.IsNullOrEmpty(where))
                {
                    where = "unknown";
                }
                // HashSet.Add returns false for a site already seen, which suppresses the repeat.
                // Only the exception message is logged, not the stack trace.
                if (!reportedErrors.Add(where))
                {
                    return;
                }
                string message = e == null ? "null exception" : e.Message;
                UnityEngine.Debug.LogError(Prefix + "ERROR " + where + ": " + message);
            }
            catch
            {
            }
        }

        internal static void ResetScene()
        {
            reportedErrors.Clear();
        }

        /// <summary>
        /// Static and shared by all callers, so a site name reports once no matter which exception
        /// it carries.
        /// </summary>
        private static readonly HashSet<string> reportedErrors = new HashSet<string>();
    }
}
