namespace FENVIVEX.BitrixDataSync
{
    /// <summary>
    /// Настройки синхронизации.
    /// </summary>
    public sealed class SyncOptions
    {
        /// <summary>
        /// Переносить задачи.
        /// </summary>
        public bool SyncTasks { get; set; } = true;

        /// <summary>
        /// Переносить чаты.
        /// </summary>
        public bool SyncChat { get; set; }

        /// <summary>
        /// Переносить историю сообщений.
        /// </summary>
        public bool SyncChatHistory { get; set; }

        /// <summary>
        /// Переносить вложения задач в диск коробки.
        /// </summary>
        public bool SyncFiles { get; set; }

        /// <summary>
        /// Переносить колонки «Мой план».
        /// </summary>
        public bool SyncMyPlan { get; set; }

        /// <summary>
        /// Способ переноса: обновление или полная перезапись.
        /// </summary>
        public SyncMode Mode { get; set; }
    }
}
