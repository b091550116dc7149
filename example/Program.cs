// The host's part: starts the connector as the KSC host does, and no more.
// Usage: Example.exe LICENCE_FILE ACTIVATION_CODE [TYPE:SEVERITY:DAYS:DISPLAY NAME]...
using System;
using System.IO;
using Enterprise.Ksc.Integration.Interfaces;

internal static class Program
{
	private static unsafe void Main(string[] args)
	{
		RenviliaApplicationDataProviderWrapper wrapper;
		// CreateImpl sets wrapper.m_impl._Ptr, which the facade lookup dereferences, so it has to
		// come first.
		ConnectorInterop.CreateImpl(&wrapper);
		Renvilia.Ksc.Integration.RenviliaConnectorFacade facade = ConnectorInterop.GetConnectorFacade(&wrapper.m_impl._Ptr->connectorFacade);
		for(int i = 2; i < args.Length; i++)
		{
			// The limit of 4 keeps colons inside the display name, so "E1:Warning:30:Disk: full"
			// gives type E1, Warning, 30 days and display name "Disk: full".
			string[] parts = args[i].Split(new[] { ':' }, 4);
			facade.EventSettings.Add(new KscEventSetting { EventType = parts[0], Severity = (KscEventSeverity)Enum.Parse(typeof(KscEventSeverity), parts[1]), StorageDays = int.Parse(parts[2]), DisplayName = parts[3] });
		}
		Console.WriteLine("State: " + ConnectorInterop.GetApplicationState(&wrapper));

		// A default vector has equal null first and last pointers, which is the empty state.
		EventInfoVector events = default(EventInfoVector);
		ConnectorInterop.GetEventSettings(&wrapper, &events);
		for(EventInfo* e = events._Myfirst; e != events._Mylast; e++)
		{
			Console.WriteLine("Event: " + ConnectorInterop.ToManagedString(&e->eventType) + ", " + ConnectorInterop.ToManagedString(&e->displayName) + ", severity " + e->severityValue + ", " + e->storageDays + " days");
		}

		byte[] licence = File.ReadAllBytes(args[0]);
		// Pinning stops the array from moving while the ByteVector points into it, so those
		// pointers are valid only inside this block.
		fixed(byte* bytes = licence)
		{
			ByteVector licenceVector;
			licenceVector._Myfirst = bytes;
			licenceVector._Mylast = bytes + licence.Length;
			// With end equal to last, the capacity is exactly the file length.
			licenceVector._Myend = licenceVector._Mylast;
			Console.WriteLine("Licence applicable: " + ConnectorInterop.IsLicenseApplicable(&wrapper, &licenceVector));
			try
			{
				ConnectorInterop.ApplyLicenseData(&wrapper, &licenceVector, true);
				Console.WriteLine("Licence applied.");
			}
			catch(Exception e)
			{
				Console.WriteLine("Licence not applied: " + e.Message);
			}
		}

		WideString code;
		// An uninitialised WideString has no meaningful capacity, so it gets the empty inline
		// state before the code is copied in.
		ConnectorInterop.ConstructEmptyString(&code);
		ConnectorInterop.ToNativeString(args[1], &code);
		Console.WriteLine("Activation code applicable: " + ConnectorInterop.IsActivationCodeApplicable(&wrapper, &code));
		try
		{
			ConnectorInterop.ApplyActivationCode(&wrapper, &code);
			Console.WriteLine("Activation code applied.");
		}
		catch(Exception e)
		{
			Console.WriteLine("Activation code not applied: " + e.Message);
		}

		ConnectorInterop.StopIntegration(&wrapper);
		Console.WriteLine("State: " + ConnectorInterop.GetApplicationState(&wrapper));
		// ReleaseImpl comes last, after the final state read that still goes through the impl.
		ConnectorInterop.ReleaseImpl(&wrapper);
	}
}
