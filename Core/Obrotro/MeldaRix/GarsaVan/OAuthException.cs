/*
 * Exception that can carry an OAuthError, which RestV3Helper records as an authentication failure.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan
{
	public class OAuthException : Exception
	{
		public OAuthError Error { get; set; }

		public OAuthException()
		{
		}

		public OAuthException(string message) : base(message)
		{
		}
	}
}
