/*
 * Gives each failing operation a resource key, wrapped in Value, that ErrorDialog looks up to head
 * its message; every call returns a new Value.
 */
namespace certstoreupdater
{
	public class ErrorContext
	{
		/// <summary>
		/// Immutable after construction: only the constructor sets the key.
		/// </summary>
		public class Value
		{
			public Value(string v)
			{
				m_value = v;
			}

			/// <summary>
			/// Returns the key itself, not the localized text.
			/// </summary>
			public string GetText()
			{
				return m_value;
			}

			string m_value;
		}

		public static ErrorContext.Value OpenSession()
		{
			return new ErrorContext.Value("error.context.opensession");
		}

		public static ErrorContext.Value CloseSession()
		{
			return new ErrorContext.Value("error.context.closesession");
		}

		public static ErrorContext.Value ImportCertificates()
		{
			return new ErrorContext.Value("error.context.importcertificates");
		}

		public static ErrorContext.Value ChangeSettings()
		{
			return new ErrorContext.Value("error.context.configError");
		}

		public static ErrorContext.Value OpenApplication()
		{
			return new ErrorContext.Value("error.context.openapplication");
		}

		public static ErrorContext.Value ChangePassword()
		{
			return new ErrorContext.Value("error.context.changepassword");
		}
	}
}
