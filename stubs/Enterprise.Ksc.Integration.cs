// Stand-in for the integration library Enterprise.Ksc.Integration that the connector builds on:
// only the members the connector calls.
using System.Collections.Generic;

namespace Enterprise.Ksc.Integration.ComponentStatuses
{
	public enum ComponentStatus
	{
		Unknown,
		Stopped,
		Running,
		Error
	}
}

namespace Enterprise.Ksc.Integration.Interfaces
{
	public enum KscEventSeverity
	{
		Info,
		Warning,
		Error
	}

	public class KscEventSetting
	{
		public string EventType { get; set; }
		public string DisplayName { get; set; }
		public KscEventSeverity Severity { get; set; }
		public int StorageDays { get; set; }
	}
}

namespace Enterprise.Ksc.Integration
{
	public interface IKscClient
	{
		bool IsLicenseApplicable(byte[] license);
		void ApplyLicense(byte[] license, bool isBaseKey);
	}

	public class ConnectorFacadeBase
	{
		// The settings the host side has put into the facade.
		public List<Interfaces.KscEventSetting> EventSettings { get; } = new List<Interfaces.KscEventSetting>();

		public IEnumerable<Interfaces.KscEventSetting> GetEventSettings()
		{
			return EventSettings;
		}
	}
}
