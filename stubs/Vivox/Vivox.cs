// Stand-in for Unity.Services.Vivox (not the service): sign-in and channel joins succeed on this machine; no audio.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Vivox
{
    public enum ChatCapability
    {
        TextOnly,
        AudioOnly,
        TextAndAudio
    }

    public enum TransmissionMode
    {
        None,
        Single,
        All
    }

    /// <summary>Asked for a token before each login and each channel join.</summary>
    public interface IVivoxTokenProvider
    {
        Task<string> GetTokenAsync(
            string issuer = null, TimeSpan? expiration = null,
            string targetUserUri = null, string action = null,
            string channelUri = null, string fromUserUri = null, string realm = null);
    }

    public sealed class LoginOptions
    {
        public string PlayerId { get; set; }
    }

    public static class VivoxInitializationOptionsExtensions
    {
        public static InitializationOptions SetVivoxCredentials(this InitializationOptions options, string server, string domain, string issuer, string token)
        {
            return options
                .SetOption("vivox.server", server)
                .SetOption("vivox.domain", domain)
                .SetOption("vivox.issuer", issuer)
                .SetOption("vivox.token", token);
        }
    }

    /// <summary>Someone in a joined channel. Here only the local player is ever in a channel.</summary>
    public sealed class VivoxParticipant
    {
        internal VivoxParticipant(string playerId, bool isSelf)
        {
            PlayerId = playerId;
            IsSelf = isSelf;
        }

        public string PlayerId { get; }
        public bool IsSelf { get; }
        public bool SpeechDetected { get { return false; } }   // no audio
        public bool IsMuted { get; private set; }

        /// <summary>
        /// Only a flag in this stub. The real service also stops playing this participant's audio
        /// locally.
        /// </summary>
        public void MutePlayerLocally() { IsMuted = true; }
        public void UnmutePlayerLocally() { IsMuted = false; }
    }

    public sealed class VivoxService
    {
        public static VivoxService Instance { get; } = new VivoxService();

        VivoxService() { }

        IVivoxTokenProvider tokenProvider;
        bool initialized;
        string domain = "", issuer = "";
        string playerId = "";
        // Completed by a logout, so a login or join still waiting for its token fails.
        TaskCompletionSource<bool> sessionEnd = new TaskCompletionSource<bool>();
        readonly Dictionary<string, List<VivoxParticipant>> channels = new Dictionary<string, List<VivoxParticipant>>(StringComparer.Ordinal);
        TransmissionMode transmissionMode = TransmissionMode.All;
        string transmissionChannel = "";

        public event Action<VivoxParticipant> ParticipantAddedToChannel;

        public bool IsLoggedIn { get; private set; }
        public bool IsInputDeviceMuted { get; private set; }

        public ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels
        {
            get
            {
                var copy = new Dictionary<string, ReadOnlyCollection<VivoxParticipant>>(StringComparer.Ordinal);
                foreach (var kv in channels)
                    copy[kv.Key] = new List<VivoxParticipant>(kv.Value).AsReadOnly();
                return new ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>>(copy);
            }
        }

        public ReadOnlyCollection<string> TransmittingChannels
        {
            get
            {
                var list = new List<string>();
                if (transmissionMode == TransmissionMode.All)
                    list.AddRange(channels.Keys);
                else if (transmissionMode == TransmissionMode.Single && channels.ContainsKey(transmissionChannel))
                    list.Add(transmissionChannel);
                return list.AsReadOnly();
            }
        }

        public void SetTokenProvider(IVivoxTokenProvider provider)
        {
            tokenProvider = provider;
        }

        public async Task InitializeAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                throw new InvalidOperationException("Unity services are not initialized");
            await Task.Yield();
            object v;
            domain = UnityServices.Options.TryGetOption("vivox.domain", out v) ? v as string ?? "" : "";
            issuer = UnityServices.Options.TryGetOption("vivox.issuer", out v) ? v as string ?? "" : "";
            initialized = true;
        }

        public async Task LoginAsync(LoginOptions options = null)
        {
            if (!initialized) throw new InvalidOperationException("Vivox is not initialized");
            var player = options == null ? null : options.PlayerId;
            if (string.IsNullOrEmpty(player)) throw new ArgumentException("no player id");
            if (IsLoggedIn) return;
            var session = sessionEnd = new TaskCompletionSource<bool>();
            await Task.Yield();
            await AskToken(session, "login", "", UserUri(player));
            playerId = player;
            transmissionMode = TransmissionMode.All;
            transmissionChannel = "";
            IsLoggedIn = true;
        }

        public async Task LogoutAsync()
        {
            sessionEnd.TrySetResult(true);
            await Task.Yield();
            channels.Clear();
            IsLoggedIn = false;
            playerId = "";
        }

        public async Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability)
        {
            if (!IsLoggedIn) throw new InvalidOperationException("not logged in");
            if (string.IsNullOrEmpty(channelName)) throw new ArgumentException("no channel name");
            var session = sessionEnd;
            await Task.Yield();
            await AskToken(session, "join", ChannelUri(channelName), UserUri(playerId));
            if (channels.ContainsKey(channelName)) return;
            var self = new VivoxParticipant(playerId, true);
            channels[channelName] = new List<VivoxParticipant> { self };
            var added = ParticipantAddedToChannel;
            if (added != null) added(self);
        }

        public async Task LeaveChannelAsync(string channelName)
        {
            await Task.Yield();
            if (channelName == null) return;
            // The channel just drops out of the list and no event is raised, unlike the real
            // service, which reports leaving through its events.
            channels.Remove(channelName);
        }

        public async Task LeaveAllChannelsAsync()
        {
            await Task.Yield();
            channels.Clear();
        }

        public async Task SetChannelTransmissionModeAsync(TransmissionMode mode, string channelName = null)
        {
            if (mode == TransmissionMode.Single && (channelName == null || !channels.ContainsKey(channelName)))
                throw new ArgumentException("not in channel " + channelName);
            await Task.Yield();
            transmissionMode = mode;
            transmissionChannel = mode == TransmissionMode.Single ? channelName : "";
        }

        public async Task SetChannelVolumeAsync(string channelName, int volume)
        {
            if (channelName == null || !channels.ContainsKey(channelName))
                throw new ArgumentException("not in channel " + channelName);
            if (volume < -50 || volume > 50) throw new ArgumentOutOfRangeException("volume");
            // The range is checked and the volume is then dropped. The real service changes the
            // channel's playback volume.
            await Task.Yield();
        }

        /// <summary>
        /// Only IsInputDeviceMuted changes here. The real service also stops sending microphone
        /// audio.
        /// </summary>
        public void MuteInputDevice() { IsInputDeviceMuted = true; }
        public void UnmuteInputDevice() { IsInputDeviceMuted = false; }

        /// <summary>Asks the token provider, when one is set; any token is accepted on this machine.</summary>
        async Task AskToken(TaskCompletionSource<bool> session, string action, string channelUri, string fromUserUri)
        {
            if (tokenProvider != null)
            {
                var token = tokenProvider.GetTokenAsync(issuer, TimeSpan.FromSeconds(90), null, action, channelUri, fromUserUri, null);
                if (await Task.WhenAny(token, session.Task) != token)
                    throw new OperationCanceledException(action + " cancelled by logout");
                if (string.IsNullOrEmpty(await token)) throw new InvalidOperationException("no " + action + " token");
            }
            if (session.Task.IsCompleted) throw new OperationCanceledException(action + " cancelled by logout");
        }

        string UserUri(string player)
        {
            return "sip:." + issuer + "." + player + ".@" + domain;
        }

        string ChannelUri(string channelName)
        {
            return "sip:confctl-g-" + issuer + "." + channelName + "@" + domain;
        }
    }
}
