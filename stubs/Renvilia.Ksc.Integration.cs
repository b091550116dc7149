// Stand-in for the product's integration library Renvilia.Ksc.Integration. Its KscClient stands in
// for the product's licensing, and refuses every licence and activation code.
using System;
using Enterprise.Ksc.Integration;

namespace Renvilia.Ksc.Integration
{
	public class RenviliaConnectorFacade : ConnectorFacadeBase
	{
		public RenviliaKscClient KscClient { get; } = new RenviliaKscClient();
	}

	public class RenviliaKscClient : IKscClient
	{
		public bool IsActivationCodeApplicable(string activationCode)
		{
			return false;
		}

		public void ApplyActivationCode(string activationCode)
		{
			throw new InvalidOperationException("Activation code refused: " + activationCode);
		}

		bool IKscClient.IsLicenseApplicable(byte[] license)
		{
			return false;
		}

		void IKscClient.ApplyLicense(byte[] license, bool isBaseKey)
		{
			throw new InvalidOperationException("Licence key of " + license.Length + " bytes refused.");
		}
	}
}
