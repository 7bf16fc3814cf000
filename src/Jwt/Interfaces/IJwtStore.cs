namespace RelayClient.Jwt.Interfaces
{
    /// <summary>
    /// Holds the active token in memory; settings change only through LoadFromSettings and
    /// SaveToSettings.
    /// </summary>
    public interface IJwtStore
    {
        /// <summary>
        /// Geeft de actieve jwt‐waarde.
        /// </summary>
        string GetToken ();

        /// <summary>
        /// Stelt de actieve jwt‐waarde in.
        /// </summary>
        void SetToken (string token);

        /// <summary>
        /// Laadt de jwt‐waarde uit settings.
        /// </summary>
        void LoadFromSettings ();

        /// <summary>
        /// Slaat de actieve jwt‐waarde op naar settings.
        /// </summary>
        void SaveToSettings ();
    }
}
