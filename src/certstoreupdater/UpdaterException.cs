/*
 * Defines the updater's exception types: a base derived from ApplicationException and one subclass
 * for each kind of failure. Each subclass offers the same five constructors and a static ID that
 * returns its own class name. When no message is given, a subclass uses its class name as the
 * message, and a cause given as text is wrapped in an ApplicationException.
 */
using System;

namespace certstoreupdater
{
	/// <summary>
	/// Base of every updater exception, so a single catch of UpdaterException covers them all.
	/// </summary>
	internal class UpdaterException : ApplicationException
	{
		public UpdaterException(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		/// <summary>
		/// The text becomes the message of a new ApplicationException stored as InnerException, so
		/// it shows in ToString but not in Message.
		/// </summary>
		public UpdaterException(string msg, string cause)
			: base(msg, new ApplicationException(cause))
		{
		}

		/// <summary>
		/// Static, so the class named at the call decides the result; it is not chosen by the
		/// thrown object's type.
		/// </summary>
		public static string ID()
		{
			return "UpdaterException";
		}

		public UpdaterException(string msg)
			: base(msg)
		{
		}
	}
	internal class UpdaterException_UpdaterError : UpdaterException
	{
		public UpdaterException_UpdaterError(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_UpdaterError(string msg, string cause)
			: base(msg, cause)
		{
		}

		/// <summary>
		/// The class name is the message; the cause's message appears only through InnerException.
		/// </summary>
		public UpdaterException_UpdaterError(Exception cause)
			: base("UpdaterException_UpdaterError", cause)
		{
		}

		public static string ID()
		{
			return "UpdaterException_UpdaterError";
		}

		public UpdaterException_UpdaterError(string msg)
			: base(msg)
		{
		}

		/// <summary>
		/// Example: new UpdaterException_UpdaterError() has the Message
		/// "UpdaterException_UpdaterError" and no InnerException.
		/// </summary>
		public UpdaterException_UpdaterError()
			: base("UpdaterException_UpdaterError")
		{
		}
	}
	/// <summary>
	/// Has the same five constructors as UpdaterException_UpdaterError, differing only in the
	/// default message and the ID text.
	/// </summary>
	internal class UpdaterException_CryptokiError : UpdaterException
	{
		public UpdaterException_CryptokiError(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_CryptokiError(string msg, string cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_CryptokiError(Exception cause)
			: base("UpdaterException_CryptokiError", cause)
		{
		}

		public static string ID()
		{
			return "UpdaterException_CryptokiError";
		}

		public UpdaterException_CryptokiError(string msg)
			: base(msg)
		{
		}

		public UpdaterException_CryptokiError()
			: base("UpdaterException_CryptokiError")
		{
		}
	}
	/// <summary>
	/// Builds its messages the same way as the classes above, with its own name as the default.
	/// </summary>
	internal class UpdaterException_Pkcs11Error : UpdaterException
	{
		public UpdaterException_Pkcs11Error(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_Pkcs11Error(string msg, string cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_Pkcs11Error(Exception cause)
			: base("UpdaterException_Pkcs11Error", cause)
		{
		}

		public static string ID()
		{
			return "UpdaterException_Pkcs11Error";
		}

		public UpdaterException_Pkcs11Error(string msg)
			: base(msg)
		{
		}

		public UpdaterException_Pkcs11Error()
			: base("UpdaterException_Pkcs11Error")
		{
		}
	}
	/// <summary>
	/// UpdaterApp.openStore throws this through the (string, Exception) constructor, so the message
	/// is the store name and the cause is the error from X509Store.Open.
	/// </summary>
	internal class UpdaterException_OpenCertStoreFailed : UpdaterException
	{
		public UpdaterException_OpenCertStoreFailed(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_OpenCertStoreFailed(string msg, string cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_OpenCertStoreFailed(Exception cause)
			: base("UpdaterException_OpenCertStoreFailed", cause)
		{
		}

		public static string ID()
		{
			return "UpdaterException_OpenCertStoreFailed";
		}

		public UpdaterException_OpenCertStoreFailed(string msg)
			: base(msg)
		{
		}

		public UpdaterException_OpenCertStoreFailed()
			: base("UpdaterException_OpenCertStoreFailed")
		{
		}
	}
	/// <summary>
	/// Thrown by UpdaterApp.checkSettings with a localized text from the string resources as its
	/// message.
	/// </summary>
	internal class UpdaterException_InvalidConfiguration : UpdaterException
	{
		public UpdaterException_InvalidConfiguration(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_InvalidConfiguration(string msg, string cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_InvalidConfiguration(Exception cause)
			: base("UpdaterException_InvalidConfiguration", cause)
		{
		}

		public static string ID()
		{
			return "UpdaterException_InvalidConfiguration";
		}

		public UpdaterException_InvalidConfiguration(string msg)
			: base(msg)
		{
		}

		public UpdaterException_InvalidConfiguration()
			: base("UpdaterException_InvalidConfiguration")
		{
		}
	}
	/// <summary>
	/// SessionManager catches this type on its own so it can invalidate the session before
	/// rethrowing.
	/// </summary>
	internal class UpdaterException_OAuthAccessNotAllowedError : UpdaterException
	{
		public UpdaterException_OAuthAccessNotAllowedError(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_OAuthAccessNotAllowedError(string msg, string cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_OAuthAccessNotAllowedError(Exception cause)
			: base("UpdaterException_OAuthAccessNotAllowedError", cause)
		{
		}

		public static string ID()
		{
			return "UpdaterException_OAuthAccessNotAllowedError";
		}

		public UpdaterException_OAuthAccessNotAllowedError(string msg)
			: base(msg)
		{
		}

		public UpdaterException_OAuthAccessNotAllowedError()
			: base("UpdaterException_OAuthAccessNotAllowedError")
		{
		}
	}
	/// <summary>
	/// Its parameterless constructor gives the message "UpdaterException_OAuthServerError", which
	/// is also what ID returns.
	/// </summary>
	internal class UpdaterException_OAuthServerError : UpdaterException
	{
		public UpdaterException_OAuthServerError(string msg, Exception cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_OAuthServerError(string msg, string cause)
			: base(msg, cause)
		{
		}

		public UpdaterException_OAuthServerError(Exception cause)
			: base("UpdaterException_OAuthServerError", cause)
		{
		}

		public static string ID()
		{
			return "UpdaterException_OAuthServerError";
		}

		public UpdaterException_OAuthServerError(string msg)
			: base(msg)
		{
		}

		public UpdaterException_OAuthServerError()
			: base("UpdaterException_OAuthServerError")
		{
		}
    }
    /// <summary>
    /// As with the other subclasses, a caller can catch it alone or through UpdaterException.
    /// </summary>
    internal class UpdaterException_PinIncorrect : UpdaterException
    {
        public UpdaterException_PinIncorrect(string msg, Exception cause)
            : base(msg, cause)
        {
        }

        public UpdaterException_PinIncorrect(string msg, string cause)
            : base(msg, cause)
        {
        }

        public UpdaterException_PinIncorrect(Exception cause)
            : base("UpdaterException_PinIncorrect", cause)
        {
        }

        public static string ID()
        {
            return "UpdaterException_PinIncorrect";
        }

        public UpdaterException_PinIncorrect(string msg)
            : base(msg)
        {
        }

        public UpdaterException_PinIncorrect()
            : base("UpdaterException_PinIncorrect")
        {
        }
    }
}
