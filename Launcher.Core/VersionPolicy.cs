namespace Launcher.Core
{
    /// <summary>
    /// Unknown sorts last, so a PlayStatus value outside the three named ones also maps to the
    /// unknown message key.
    /// </summary>
    public enum PlayStatus { Ok, Mismatch, Unknown }

    /// <summary>Вердикт: можно ли играть. MessageKey — ключ локализации для UI.</summary>
    public sealed record PlayDecision(PlayStatus Status, int? ClientBuild, int? ServerBuild)
    {
        public string MessageKey => Status switch
        {
            PlayStatus.Ok => "launcher.status.ok",
            PlayStatus.Mismatch => "launcher.status.mismatch.body",
            _ => "launcher.status.unknown.body",
        };
    }

    /// <summary>
    /// Decide always keeps both input builds, even when one is null, so the UI can show them.
    /// AllowsPlay blocks only Mismatch, so Unknown (for example an unreachable server) still
    /// permits play.
    /// </summary>
    public static class VersionPolicy
    {
        /// <param name="clientBuild">Билд клиента; null, если не определён.</param>
        /// <param name="serverBuild">Билд сервера; null, если не пришёл или сервер недоступен.</param>
        public static PlayDecision Decide(int? clientBuild, int? serverBuild)
        {
            // Если любой из билдов не определён — Unknown с сохранением исходных билдов.
            if (clientBuild is null || serverBuild is null)
                return new PlayDecision(PlayStatus.Unknown, clientBuild, serverBuild);

            // Совпадение → Ok, расхождение → Mismatch. Инвариант: Status=Mismatch ⇔ (client != null && server != null && client != server).
            return clientBuild == serverBuild
                ? new PlayDecision(PlayStatus.Ok, clientBuild, serverBuild)
                : new PlayDecision(PlayStatus.Mismatch, clientBuild, serverBuild);
        }

        /// <summary>Играть запрещено только при расхождении билдов.</summary>
        public static bool AllowsPlay(this PlayDecision d) => d.Status != PlayStatus.Mismatch;
    }

    public enum RepairOutcome { NothingToDo, Repaired, RolledBack, Failed, GameRunning, InsufficientSpace }
}
