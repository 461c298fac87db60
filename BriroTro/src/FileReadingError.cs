using System;

namespace BriroTro
{
    /// <summary>
    /// Occurrs on an error reading a file.
    /// </summary>
    public class FileReadingError : Essential.LocalizableError
    {
        public FileReadingError(int code, string? codeDescription = null, object?[]? messageFormatArguments = null, object?[]? recoverySuggestionFormatArguments = null) : base(code, codeDescription, messageFormatArguments, recoverySuggestionFormatArguments) { }

        /// <summary>
        /// An identifier by which you can identify what `FileReadingError` subclass an instance is.
        /// </summary>
        public override string ErrorTypeIdentifier { get { return "settingsReading"; } }

        /// <summary>
        /// The `LocalizableTable` containing `message` and `recoverSuggestion` keys-values for the current code and subclass
        /// </summary>
        public override Essential.LocalizableTable LocalizableTable { get { return BriroTro.LocalizableTable.Main; } }

        /// <summary>
        /// Code 0: The document is made on a higher version app, so many of the document's settings can't be interpreted in the current app
        /// In the Main.strings, the keys to use for these messages/suggestions are "documentWasMadeOnHigherVersionApp_message" and "documentWasMadeOnHigherVersionApp_recoverySuggestion".
        /// Recovery suggestion format provided : $1=minimumAppVersion(String),$2=currentAppVersion(String)
        /// </summary>
        public class DocumentWasMadeOnHigherVersionApp : FileReadingError
        {
            public DocumentWasMadeOnHigherVersionApp(string minimumAppVersion, string currentAppVersion) : base(0, "documentWasMadeOnHigherVersionApp", null, new object[] { minimumAppVersion, currentAppVersion }) { }
        }
        /// <summary>
        /// Code 1: The device that had been chosen in the document is not supported currently, and most settings are wrong
        /// In the Main.strings, the keys to use for these messages/suggestions are "deviceIsNotSupported_message" and "deviceIsNotSupported_recoverySuggestion".
        /// Message format provided : $1=appName(String),$2=appVersion(String),$3=deviceName(String)
        /// </summary>
        public class DeviceIsNotSupported : FileReadingError
        {
            public DeviceIsNotSupported(string appName, string appVersion, string deviceName) : base(1, "deviceIsNotSupported", new object[] { appName, appVersion, deviceName }) { }
        }
    }
}
