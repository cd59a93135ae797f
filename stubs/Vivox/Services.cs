// Stand-in for Unity.Services.Vivox (not the service): the Unity.Services.Core part, service initialization on this machine.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized
    }

    /// <summary>Options handed to UnityServices.InitializeAsync; each service reads its own.</summary>
    public class InitializationOptions
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal InitializationOptions SetOption(string key, object value)
        {
            values[key] = value;
            return this;
        }

        internal bool TryGetOption(string key, out object value)
        {
            return values.TryGetValue(key, out value);
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        /// <summary>The options of the last initialization (the Vivox stand-in reads its credentials here).</summary>
        internal static InitializationOptions Options { get; private set; } = new InitializationOptions();

        public static async Task InitializeAsync(InitializationOptions options = null)
        {
            if (State == ServicesInitializationState.Initialized)
                return;
            State = ServicesInitializationState.Initializing;
            await Task.Yield();
            Options = options ?? new InitializationOptions();
            State = ServicesInitializationState.Initialized;
        }
    }
}
