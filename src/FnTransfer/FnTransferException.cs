using System;

namespace FnTransfer
{
    /// <summary>
    /// Исключительная ситуация, возникающая при работе системы.
    /// </summary>
    public sealed class FnTransferException : Exception
    {
        /// <summary>
        /// Создает экземпляр исключительной ситуации с заданным сообщением.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        public FnTransferException(string message)
            : base(message)
        {
        }
    }
}
