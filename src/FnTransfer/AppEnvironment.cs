namespace FnTransfer
{
    /// <summary>
    /// Предоставляет доступ к общим ресурсам приложения
    /// </summary>
    public sealed class AppEnvironment
    {
        /// <summary>
        /// Создает экземпляр AppEnvironment.
        /// </summary>
        /// <param name="logger"></param>
        public AppEnvironment(Logger logger)
        {
            this.Logger = logger;
        }

        /// <summary>
        /// Get-only, so it stays fixed at construction and every holder sees one logger.
        /// </summary>
        public Logger Logger { get; }
    }
}
