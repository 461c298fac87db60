/*
 * Errors that carry a recovery suggestion for the alert that presents them. A LocalizableError
 * reads its message and suggestion from its subclass's table under "<codeDescription>_message" and
 * "<codeDescription>_recoverySuggestion", formatted with the arguments it was given.
 */
namespace Essential
{
	public class Error : Exception
	{
		public Error(string? message = null) : base(message) { }

		public virtual string? RecoverySuggestion => null;
	}

	public abstract class LocalizableError : Error
	{
		public int Code { get; }
		public string? CodeDescription { get; }
		readonly object?[]? MessageFormatArguments;
		readonly object?[]? RecoverySuggestionFormatArguments;

		protected LocalizableError(int code, string? codeDescription = null, object?[]? messageFormatArguments = null, object?[]? recoverySuggestionFormatArguments = null)
		{
			Code = code;
			CodeDescription = codeDescription;
			MessageFormatArguments = messageFormatArguments;
			RecoverySuggestionFormatArguments = recoverySuggestionFormatArguments;
		}

		/// <summary>An identifier by which the kind of error (its subclass family) is told apart.</summary>
		public abstract string ErrorTypeIdentifier { get; }

		public abstract LocalizableTable LocalizableTable { get; }

		string? Localized(string suffix, object?[]? arguments)
		{
			var format = CodeDescription == null ? null : LocalizableTable[$"{CodeDescription}_{suffix}"];
			return format == null || arguments == null ? format : string.Format(format, arguments);
		}

		public override string Message => Localized("message", MessageFormatArguments) ?? $"{ErrorTypeIdentifier} error {Code}";

		public override string? RecoverySuggestion => Localized("recoverySuggestion", RecoverySuggestionFormatArguments);
	}
}
