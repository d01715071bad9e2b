/*
 * Settings are read by key straight from environment variables; a missing variable gives null.
 */
using System;

namespace VALNEVIK.AdvancedLive.Configuration
{
    public interface IApplicationSettings
    {
        string this[string key] { get; }
    }

    public class ApplicationSettings : IApplicationSettings
    {
        public string this[string key] => Environment.GetEnvironmentVariable(key);
    }
}
