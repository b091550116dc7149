/*
 * Tests the connector through the ConnectorInterop entry points that the example program uses.
 * Tests that need a wrapper create it with CreateImpl and end with ReleaseImpl. They check state
 * changes, repeated release, the status and severity mappings, filling the event vector, moving
 * strings, growth arithmetic, and that licences and activation codes reach the client, which
 * refuses them.
 */
using System;
using System.Collections.Generic;
using Enterprise.Ksc.Integration.ComponentStatuses;
using Enterprise.Ksc.Integration.Interfaces;
using Xunit;

public class ConnectorTests
{
	/// <summary>
	/// The wrapper is returned by value, so the copy carries the same impl pointer, and only one
	/// copy should ever be released.
	/// </summary>
	private static unsafe RenviliaApplicationDataProviderWrapper CreateWrapper()
	{
		RenviliaApplicationDataProviderWrapper wrapper;
		ConnectorInterop.CreateImpl(&wrapper);
		return wrapper;
	}

	private static unsafe Renvilia.Ksc.Integration.RenviliaConnectorFacade Facade(RenviliaApplicationDataProviderWrapper* wrapper)
	{
		return ConnectorInterop.GetConnectorFacade(&wrapper->m_impl._Ptr->connectorFacade);
	}

	/// <summary>
	/// The string is given the empty inline state before it is filled; a heap-backed result keeps
	/// its heap pointer in the returned copy.
	/// </summary>
	private static unsafe WideString NativeString(string text)
	{
		WideString str;
		ConnectorInterop.ConstructEmptyString(&str);
		ConnectorInterop.ToNativeString(text, &str);
		return str;
	}

	[Fact]
	public unsafe void StopIntegrationMakesTheStateInactive()
	{
		RenviliaApplicationDataProviderWrapper wrapper = CreateWrapper();
		// A new data provider starts in the running state.
		Assert.Equal(KLCONN.AppState.APP_STATE_RUNNING, ConnectorInterop.GetApplicationState(&wrapper));
		ConnectorInterop.StopIntegration(&wrapper);
		Assert.Equal(KLCONN.AppState.APP_STATE_INACTIVE, ConnectorInterop.GetApplicationState(&wrapper));
		ConnectorInterop.ReleaseImpl(&wrapper);
	}

	[Fact]
	public unsafe void ReleasingTwiceDoesNothing()
	{
		RenviliaApplicationDataProviderWrapper wrapper = CreateWrapper();
		ConnectorInterop.ReleaseImpl(&wrapper);
		Assert.True(wrapper.m_impl._Ptr == null);
		// With the pointer now null, a second ReleaseImpl and ReleaseImplPointer must leave it
		// alone instead of freeing again.
		ConnectorInterop.ReleaseImpl(&wrapper);
		ConnectorInterop.ReleaseImplPointer(&wrapper.m_impl);
	}

	[Fact]
	public void ComponentStatusesMapToProductStatuses()
	{
		Assert.Equal(KLCONN.ProdCompStatus.PC_UNKNOWN, ConnectorInterop.ComponentToProdCompStatus(ComponentStatus.Unknown));
		Assert.Equal(KLCONN.ProdCompStatus.PC_NOT_RUN, ConnectorInterop.ComponentToProdCompStatus(ComponentStatus.Stopped));
		Assert.Equal(KLCONN.ProdCompStatus.PC_RUNNING, ConnectorInterop.ComponentToProdCompStatus(ComponentStatus.Running));
		Assert.Equal(KLCONN.ProdCompStatus.PC_ERROR, ConnectorInterop.ComponentToProdCompStatus(ComponentStatus.Error));
		Assert.Throws<ArgumentOutOfRangeException>(() => ConnectorInterop.ComponentToProdCompStatus((ComponentStatus)99));
	}

	[Fact]
	public void SeveritiesMapToDistinctBits()
	{
		Assert.Equal(1, ConnectorInterop.KscEventSeverityToSeverityValue(KscEventSeverity.Info));
		Assert.Equal(2, ConnectorInterop.KscEventSeverityToSeverityValue(KscEventSeverity.Warning));
		Assert.Equal(4, ConnectorInterop.KscEventSeverityToSeverityValue(KscEventSeverity.Error));
		Assert.Throws<ArgumentOutOfRangeException>(() => ConnectorInterop.KscEventSeverityToSeverityValue((KscEventSeverity)99));
	}

	[Fact]
	public unsafe void EventSettingsFillTheHostVector()
	{
		RenviliaApplicationDataProviderWrapper wrapper = CreateWrapper();
		List<KscEventSetting> settings = Facade(&wrapper).EventSettings;
		int[] severityValues = { 1, 2, 4 };
		// Eighty entries take the vector from empty through repeated growth, and entry 40's
		// 2100-character type needs 4202 bytes, which exercises the large-block path.
		for(int i = 0; i < 80; i++)
		{
			string type = i == 40 ? new string('x', 2100) : "E" + i;
			// i % 3 cycles through Info, Warning and Error, so severityValues[i % 3] is the
			// expected bit, and the storage days equal i.
			settings.Add(new KscEventSetting { EventType = type, DisplayName = "Display name " + i, Severity = (KscEventSeverity)(i % 3), StorageDays = i });
		}
		EventInfoVector events = default(EventInfoVector);
		// The second call on the already filled vector must still give 80 entries, which shows
		// that it replaces them and does not append.
		for(int call = 0; call < 2; call++)
		{
			ConnectorInterop.GetEventSettings(&wrapper, &events);
			Assert.Equal(80, (int)(events._Mylast - events._Myfirst));
			for(int i = 0; i < 80; i++)
			{
				EventInfo* e = events._Myfirst + i;
				Assert.Equal(settings[i].EventType, ConnectorInterop.ToManagedString(&e->eventType));
				Assert.Equal(settings[i].DisplayName, ConnectorInterop.ToManagedString(&e->displayName));
				Assert.Equal(severityValues[i % 3], e->severityValue);
				Assert.Equal(i, e->storageDays);
			}
		}
		ConnectorInterop.ReleaseImpl(&wrapper);
	}

	[Fact]
	public unsafe void MoveAssignHandsHeapStorageOver()
	{
		// "short" has 5 characters and stays inline, while the 33-character source lives on the
		// heap.
		WideString target = NativeString("short");
		WideString source = NativeString("a string long enough for the heap");
		ushort* heap = source._Bx._Ptr;
		ConnectorInterop.MoveAssignString(&target, &source);
		Assert.True(target._Bx._Ptr == heap);
		Assert.Equal("a string long enough for the heap", ConnectorInterop.ToManagedString(&target));
		Assert.Equal(0u, source._Mysize);
		Assert.Equal("", ConnectorInterop.ToManagedString(&source));
		// Moving a string onto itself must leave its content intact.
		ConnectorInterop.MoveAssignString(&target, &target);
		Assert.Equal("a string long enough for the heap", ConnectorInterop.ToManagedString(&target));
	}

	[Fact]
	public unsafe void EventGrowthIsByHalfUpToTheMaximum()
	{
		EventInfoVector vector = default(EventInfoVector);
		// Only the pointer differences matter here: capacity 10, with no memory behind it.
		vector._Myend = vector._Myfirst + 10;
		// 10 + 10 / 2 = 15 covers 11; for a need of 20 the half step is too small, so 20 is
		// returned, and at a capacity of 76695844 the result stays 76695844 even though 76695845
		// is asked for.
		Assert.Equal(15u, ConnectorInterop.CalculateEventGrowth(&vector, 11u));
		Assert.Equal(20u, ConnectorInterop.CalculateEventGrowth(&vector, 20u));
		vector._Myend = vector._Myfirst + 76695844u;
		Assert.Equal(76695844u, ConnectorInterop.CalculateEventGrowth(&vector, 76695845u));
	}

	[Fact]
	public unsafe void ActivationCodesReachTheClientAndAreRefused()
	{
		RenviliaApplicationDataProviderWrapper wrapper = CreateWrapper();
		// The lambda captures the pointer t; it could not capture wrapper itself, because the
		// address of a captured local can't be taken.
		RenviliaApplicationDataProviderWrapper* t = &wrapper;
		// "SHORT" fits inline, while the 26-character code goes to the heap, so both storage modes
		// reach the client.
		foreach(string text in new[] { "SHORT", "LONG-ACTIVATION-CODE-12345" })
		{
			WideString str = NativeString(text);
			WideString* code = &str;
			Assert.False(ConnectorInterop.IsActivationCodeApplicable(t, code));
			Exception refusal = Assert.Throws<InvalidOperationException>(() => ConnectorInterop.ApplyActivationCode(t, code));
			Assert.Contains(text, refusal.Message);
		}
		ConnectorInterop.ReleaseImpl(t);
	}

	[Fact]
	public unsafe void LicenceBytesReachTheClientAndAreRefused()
	{
		RenviliaApplicationDataProviderWrapper wrapper = CreateWrapper();
		RenviliaApplicationDataProviderWrapper* t = &wrapper;
		// Stack memory does not move, so the vector needs no pinning; the "300 bytes" in the
		// refusal shows that the full span from first to last arrived.
		byte* bytes = stackalloc byte[300];
		ByteVector vector;
		vector._Myfirst = bytes;
		vector._Mylast = bytes + 300;
		vector._Myend = vector._Mylast;
		ByteVector* licence = &vector;
		Assert.False(ConnectorInterop.IsLicenseApplicable(t, licence));
		Exception refusal = Assert.Throws<InvalidOperationException>(() => ConnectorInterop.ApplyLicenseData(t, licence, true));
		Assert.Contains("300 bytes", refusal.Message);
		ConnectorInterop.ReleaseImpl(t);
	}
}
