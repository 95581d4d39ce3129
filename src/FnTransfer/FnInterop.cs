using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace FnTransfer
{
    /// <summary>
    /// Предоставляет доступ к функциям FNArch.dll.
    /// </summary>
    public static class FnInterop
    {
        /// <summary>
        /// Application name passed to FNA_Open_Session.
        /// </summary>
        private const string ApplicationName = "FnTransfer 1.0";

        #region Статические методы - функциии библиотеки FNArch.dll

        public static string GetLastError()
        {
            // Unmanaged buffer that the library fills with a zero-terminated message. The finally
            // block frees it even when the call fails.
            var lpErrMessBuf = Marshal.AllocHGlobal(255);
            try
            {
                var res = FnInterop.Interop.FNA_GetLastError(lpErrMessBuf, 255);
                if (res != 0)
                {
                    throw new FnaException(res);
                }
                var bytes = new byte[256];
                Marshal.Copy(lpErrMessBuf, bytes, 0, 255);
                Encoding encoding = Encoding.GetEncoding("windows-1251");
                // The message length is the number of bytes before the first zero. For example,
                // bytes 41 42 00 give a length of 2.
                int cb = bytes.TakeWhile(i => i > 0).Count();
                return encoding.GetString(bytes, 0, cb);
            }
            finally
            {
                Marshal.FreeHGlobal(lpErrMessBuf);
            }
        }

        /// <summary>
        /// The FNA_Open_Session function is used to open a session to work with the fiscal storage (FS).
        /// To successfully complete this function, you should specify the appropriate settings for the communication port.
        /// In case of unsuccessful opening a session, using FNA_GetLastError function you can get additional information for diagnosing the communication problems.
        /// </summary>
        /// <param name="comPortName"></param>
        /// <returns></returns>
        public static FnState OpenSession(string comPortName)
        {
            var fns = new Interop.FN_STATE_INTEROP();
            // A non-zero result is a library code turned into FnaException. The state fields are
            // read only after success.
            var res = Interop.FNA_Open_Session(comPortName, ApplicationName, ref fns);
            System.Console.WriteLine(FnInterop.GetLastError());
            if (res != 0)
            {
                throw new FnaException(res);
            }
            // The fixed-size character fields are padded, so trailing NULs and spaces are trimmed.
            return new FnState
            {
                State = fns.fnState,
                StateString = DecodeStateCode(fns.fnState),
                FnNum = new string(fns.szFNNum).TrimEnd('\0', ' '),
                RegNumKkt = new string(fns.szRegNumKKT).TrimEnd('\0', ' '),
                Inn = new string(fns.szINN).TrimEnd('\0', ' '),
                TotalDocsCount = fns.ulTotalDocsCount,
                FirstUnsentDoc = fns.ulFirstUnsentDoc
            };
        }

        public class FnState
        {
            public byte State { get; set; }
            public string StateString { get; set; }
            public string FnNum { get; set; }
            public string RegNumKkt { get; set; }
            public string Inn { get; set; }
            public uint TotalDocsCount { get; set; }
            public uint FirstUnsentDoc { get; set; }
        }

        /// <summary>
        /// Codes not listed map to "Неизвестно" rather than failing.
        /// </summary>
        private static string DecodeStateCode(byte stateCode)
        {
            switch (stateCode)
            {
                case 0: return "Настройка";
                case 1: return "Готов к фискализации";
                case 3: return "Фискальный режим";
                case 7: return "Передача ФД в ОФД";
                case 15: return "Архив закрыт или блокировка";
                default: return "Неизвестно";
            }
        }

        /// <summary>
        /// The FNA_Start_Downloading function is used to export a set of documents to the specified file.
        /// </summary>
        /// <param name="docStart"></param>
        /// <param name="docCount"></param>
        /// <param name="fileName"></param>
        public static void StartDownloading(uint docStart, uint docCount, string fileName)
        {
            var res = Interop.FNA_Start_Downloading(docStart, docCount, fileName);
            if (res != 0)
            {
                throw new FnaException(res);
            }
        }

        /// <summary>
        /// The FNA_GetState function is used to get the number of exported documents during the process initiated by the Download function.
        /// </summary>
        /// <returns></returns>
        public static uint GetState()
        {
            var currentDocNum = 0u;
            // Returns the number of documents exported so far. DownloadStep compares it with the
            // expected total.
            var res = Interop.FNA_GetState(ref currentDocNum);
            if (res != 0)
            {
                throw new FnaException(res);
            }
            return currentDocNum;
        }

        /// <summary>
        /// The FNA_Abort_Downloading function aborts downloading started by FNA_Start_Downloading function.
        /// </summary>
        public static void AbortDownloading()
        {
            var res = Interop.FNA_Abort_Downloading();
            if (res != 0)
            {
                throw new FnaException(res);
            }
        }

        /// <summary>
        /// The FNA_Close_Session function is used to close a session to work with the FS (stop the exchange messages with FN).
        /// This function must be called if a call of the FNA_Open_Session function was successful.
        /// </summary>
        public static void CloseSession()
        {
            var res = Interop.FNA_Close_Session();
            if (res != 0)
            {
                throw new FnaException(res);
            }
        }

        #endregion

        #region Вспомогательные классы

        /// <summary>
        /// Carries library result codes as messages. Code 0 maps to "OK", but callers throw only on
        /// non-zero results.
        /// </summary>
        public class FnaException : Exception
        {
            public FnaException(string message)
                : base(message)
            {
            }

            public FnaException(string message, Exception inner)
                : base(message, inner)
            { }

            public FnaException(uint fnaCode)
                : base(GetMessage(fnaCode))
            { }

            private static string GetMessage(uint fnaCode)
            {
                switch (fnaCode)
                {
                    case 0: return "OK";
                    case 1: return "Сессия закрыта";
                    case 2: return "Сессия уже открыта";
                    case 3: return "Неверные входные параметры";
                    case 4: return "Ошибка открытия коммуникационного порта";
                    case 5: return "ФН был изменен, требуется закрытие и повторное открытие сессии";
                    case 6: return "Ошибка при работе с ФН";
                    case 7: return "Ошибка при работе с файлом";
                    case 8: return "Процесс был прерван принудительно";
                    // Unknown codes keep their numeric value in the message.
                    default: return "Неизвестная ошибка [" + fnaCode + "]";
                }
            }
        }

        private static class Interop
        {
            /// <summary>
            /// Pack = 1 and the array sizes must match the native structure byte for byte: 1 + 17 +
            /// 21 + 13 + 4 + 4 = 60 bytes. Changing a size or the field order shifts every field
            /// after it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct FN_STATE_INTEROP
            {
                [MarshalAs(UnmanagedType.U1)]
                public readonly byte fnState;
                /// <summary>
                /// With subtype I1, each array element takes one byte in the native structure.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17, ArraySubType = UnmanagedType.I1)]
                public readonly char[] szFNNum;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21, ArraySubType = UnmanagedType.I1)]
                public readonly char[] szRegNumKKT;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13, ArraySubType = UnmanagedType.I1)]
                public readonly char[] szINN;
                [MarshalAs(UnmanagedType.U4)]
                public readonly uint ulTotalDocsCount;
                [MarshalAs(UnmanagedType.U4)]
                public readonly uint ulFirstUnsentDoc;
            };

            /// <summary>
            /// Every function returns 0 on success. Strings are marshalled as ANSI in the system
            /// code page, so port and file names are passed as single-byte text.
            /// </summary>
            [DllImport("FNArch.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = true, SetLastError = true, ThrowOnUnmappableChar = false)]
            public static extern uint FNA_Open_Session(
                [In] string pszComPort,
                [In] string pszAppName,
                [In, Out] ref FN_STATE_INTEROP state);

            [DllImport("FNArch.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = true, SetLastError = true, ThrowOnUnmappableChar = false)]
            public static extern uint FNA_Start_Downloading(
                [In] uint lDocStart, // Отсчет начинается с 1. Нельзя указывать значения 0. Начальный номер документа в выгружаемом наборе.
				[In] uint lDocCount, // Количество документов для экспорта или 0. Нельзя указывать значения, выходящие за пределы размера массива фискальных документов. Если указан 0, то выгружаются все документы начиная с указанного номера. 
				[In] string pszFileName
            );
            
            [DllImport("FNArch.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = true, SetLastError = true, ThrowOnUnmappableChar = false)]
            public static extern uint FNA_GetState(
                [In, Out] ref uint plCurDocNum
            );

            /// <summary>
            /// nErrMessBufLen is the buffer size in bytes.
            /// </summary>
            [DllImport("FNArch.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = true, SetLastError = true, ThrowOnUnmappableChar = false)]
            public static extern uint FNA_GetLastError(
                [In, Out] IntPtr pszErrMessBuf,
                [In] uint nErrMessBufLen);

            [DllImport("FNArch.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = true, SetLastError = true, ThrowOnUnmappableChar = false)]
            public static extern uint FNA_Abort_Downloading();

            [DllImport("FNArch.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = true, SetLastError = true, ThrowOnUnmappableChar = false)]
            public static extern uint FNA_Close_Session();
        }

        #endregion
    }
}
