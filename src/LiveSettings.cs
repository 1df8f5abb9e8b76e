using System;
using BepInEx.Configuration;

namespace FishGrazingAsImGoing
{
    /// <summary>
    /// Keeps the local file's synced values apart from a server's. While a client is locked to a
    /// server, the live entries hold the server's values, read-only, and the file keeps the local ones.
    /// </summary>
    internal sealed class LiveSettings
    {
        internal static LiveSettings Instance;
        internal readonly ConfigFile Config;
        internal SettingsSnapshot Local { get; private set; }
        internal SettingsSnapshot Remote { get; private set; }
        internal bool Locked { get; private set; }
        internal bool Ready => !Locked || Remote != null;
        /// <summary>
        /// True while values are swapped in and out around a save or a reload.
        /// </summary>
        internal bool Preserving { get; private set; }
        /// <summary>
        /// Raised when the local synced values change while not locked, so a server republishes.
        /// </summary>
        internal event Action AuthorityChanged;

        internal LiveSettings(ConfigFile config)
        {
            Config = config;
            Instance = this;
            Local = SettingsSnapshot.Capture();
            ModSettings.FilletingTools.SettingChanged += Changed;
            ModSettings.UniqueFillets.SettingChanged += Changed;
            ModSettings.YieldMultiplier.SettingChanged += Changed;
            ModSettings.CancelOnMovement.SettingChanged += Changed;
        }

        private void Changed(object sender, EventArgs args)
        {
            if (Locked || Preserving) return;
            SettingsSnapshot current = SettingsSnapshot.Capture();
            if (current.Same(Local)) return;
            Local = current;
            AuthorityChanged?.Invoke();
        }

        internal void SetClient(bool client)
        {
            if (Locked == client) return;
            Locked = client;
            Remote = null;
            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { ModSettings.FilletingTools,
                    ModSettings.UniqueFillets, ModSettings.YieldMultiplier, ModSettings.CancelOnMovement })
                foreach (object tag in entry.Description.Tags)
                    if (tag is ConfigurationManagerAttributes attributes) attributes.ReadOnly = client;
            // Leaving a server puts the local values back.
            if (!client) Local.Apply();
        }

        internal void Receive(SettingsSnapshot settings)
        {
            if (!Locked || settings == null) return;
            Remote = settings;
            settings.Apply();
        }

        /// <summary>
        /// Drops the server's values, for example on reconnect, until new ones arrive.
        /// </summary>
        internal void WaitForServer()
        {
            if (Locked) Remote = null;
        }

        internal ReloadScope BeforeExternalReload() => Locked ? new ReloadScope(this) : null;

        internal SaveScope BeforeSave()
        {
            if (!Locked || SettingsSnapshot.Capture().Same(Local)) return null;
            return new SaveScope(this);
        }

        /// <summary>
        /// Stops saving on each set and marks the values as preserved, until Release.
        /// </summary>
        private bool Hold()
        {
            bool save = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            Preserving = true;
            return save;
        }

        private void Release(bool save)
        {
            Preserving = false;
            Config.SaveOnConfigSet = save;
        }

        /// <summary>
        /// Swaps values in without saving each one; the caller restores them the same way.
        /// </summary>
        private void Swap(SettingsSnapshot values)
        {
            bool save = Hold();
            try { values.Apply(); }
            finally { Release(save); }
        }

        /// <summary>
        /// A reload while locked: the file's values become the local ones and the values in force
        /// are put back.
        /// </summary>
        internal sealed class ReloadScope
        {
            private readonly LiveSettings owner;
            private readonly SettingsSnapshot before;
            private readonly bool save;
            private bool finished;

            internal ReloadScope(LiveSettings owner)
            {
                this.owner = owner;
                before = SettingsSnapshot.Capture();
                save = owner.Hold();
            }

            internal void Finish(Exception exception)
            {
                if (finished) return;
                finished = true;
                if (exception == null) owner.Local = SettingsSnapshot.Capture();
                try { (owner.Remote ?? before).Apply(); }
                finally { owner.Release(save); }
            }
        }

        /// <summary>
        /// A save while locked writes the local values; Finish, which may run twice, puts the
        /// server's back.
        /// </summary>
        internal sealed class SaveScope
        {
            private readonly LiveSettings owner;
            private readonly SettingsSnapshot live;
            private bool finished;

            internal SaveScope(LiveSettings owner)
            {
                this.owner = owner;
                live = SettingsSnapshot.Capture();
                owner.Swap(owner.Local);
            }

            internal void Finish()
            {
                if (finished) return;
                finished = true;
                owner.Swap(live);
            }
        }
    }
}
