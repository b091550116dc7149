/*
 * Does the connector wrapper's native-side work in managed code. CreateImpl allocates the impl
 * block and roots one data provider, one connector facade and one properties builder in it, and
 * DestroyImplContents releases those roots in the reverse order. InteropConvert empties a host
 * event vector, then builds each entry from the facade's settings with wide strings and pushes it.
 * Strings keep up to 7 characters inline and move longer ones to heap blocks. Growing the event
 * vector puts the entries into a new, larger block and frees the old one through
 * DeallocateStorage.
 */
using System;
using System.Collections.Generic;
using Enterprise.Ksc.Integration.Interfaces;
using WrapperPimpl = RenviliaApplicationDataProviderWrapper.RenviliaApplicationDataProviderWrapperPimpl;

internal partial class ConnectorInterop
{
	/// <summary>
	/// The wrapper's constructor: creates the impl and the three managed objects it holds
	/// </summary>
	internal static unsafe void CreateImpl(RenviliaApplicationDataProviderWrapper* t)
	{
		WrapperPimpl* impl = (WrapperPimpl*)OperatorNew((uint)sizeof(WrapperPimpl));
		AssignDataProviderRoot(CreateDataProviderRoot(&impl->renviliaApplicationData), new RenviliaApplicationDataProvider());
		AssignConnectorFacadeRoot(CreateConnectorFacadeRoot(&impl->connectorFacade), new Renvilia.Ksc.Integration.RenviliaConnectorFacade());
		AssignPropertiesBuilderRoot(CreatePropertiesBuilderRoot(&impl->propertiesBuilder), new CommonApplicationPropertiesBuilder());
		// The pointer is stored only once all three roots exist.
		t->m_impl._Ptr = impl;
	}

	internal static unsafe void DestroyImplContents(WrapperPimpl* t)
	{
		ReleasePropertiesBuilderRoot(&t->propertiesBuilder);
		ReleaseConnectorFacadeRoot(&t->connectorFacade);
		ReleaseDataProviderRoot(&t->renviliaApplicationData);
	}

	internal static unsafe void InteropConvert(IEnumerable<KscEventSetting> settings, EventInfoVector* events)
	{
		// Clearing first makes a repeat call replace the vector's contents instead of appending to
		// them.
		ClearEventVector(events);
		foreach(KscEventSetting setting in settings)
		{
			EventInfo info;
			info.severityValue = KscEventSeverityToSeverityValue(setting.Severity);
			info.storageDays = setting.StorageDays;
			ConstructEmptyString(&info.eventType);
			ConstructEmptyString(&info.displayName);
			ToNativeString(setting.EventType, &info.eventType);
			ToNativeString(setting.DisplayName, &info.displayName);
			PushBackEvent(events, &info);
			// The pushed copy took over the strings, so this releases only empty ones.
			DestroyEventInfo(&info, 0u);
		}
	}

	internal static unsafe string InteropConvert(ushort* str)
	{
		// Reads up to the first zero unit; ushort and char are both UTF-16 code units.
		return new string((char*)str);
	}

	internal static unsafe byte[] ToManagedByteArray(ByteVector* t)
	{
		byte[] bytes = new byte[t->_Mylast - t->_Myfirst];
		for(int i = 0; i < bytes.Length; i++)
		{
			bytes[i] = t->_Myfirst[i];
		}
		return bytes;
	}

	internal static unsafe void ConstructEventInfo(EventInfo* t, EventInfo* _Val)
	{
		MoveString(&t->eventType, &_Val->eventType);
		MoveString(&t->displayName, &_Val->displayName);
		t->severityValue = _Val->severityValue;
		t->storageDays = _Val->storageDays;
	}

	internal static unsafe void DestroyEventInfo(EventInfo* t, uint _Flags)
	{
		// ReleaseStringStorage leaves each string in the empty inline state, so a second destroy
		// frees nothing.
		ReleaseStringStorage(&t->displayName);
		ReleaseStringStorage(&t->eventType);
	}

	internal static unsafe void ReallocateAndInsertEvent(EventInfoVector* t, EventInfo* _Whereptr, EventInfo* _Val)
	{
		// This is taken before the pointers are replaced, because it sizes the old block for
		// freeing: at 56 bytes per entry, a capacity of 10 frees 560 bytes.
		uint _Oldcapacity = (uint)(t->_Myend - t->_Myfirst);
		uint _Newcapacity = CalculateEventGrowth(t, (uint)(t->_Mylast - t->_Myfirst) + 1u);
		EventInfoBuffer buffer;
		buffer._Myfirst = AllocateEvents(null, _Newcapacity);
		buffer._Mylast = buffer._Myfirst;
		for(EventInfo* i = t->_Myfirst; i != _Whereptr; i++)
		{
			AppendEventToBuffer(&buffer, i);
		}
		AppendEventToBuffer(&buffer, _Val);
		for(EventInfo* i = _Whereptr; i != t->_Mylast; i++)
		{
			AppendEventToBuffer(&buffer, i);
		}
		DestroyEventRange(t, t->_Myfirst, t->_Mylast);
		DeallocateStorage(t->_Myfirst, _Oldcapacity * 56u);
		t->_Myfirst = buffer._Myfirst;
		t->_Mylast = buffer._Mylast;
		t->_Myend = buffer._Myfirst + _Newcapacity;
	}

	internal static unsafe void ConstructEmptyString(WideString* t)
	{
		t->_Mysize = 0u;
		t->_Myres = 7u;
		t->_Bx._Buf[0] = 0;
	}

	internal static unsafe WideString* AssignString(WideString* t, ushort* _Ptr, uint _Count)
	{
		if(_Count > MaxStringSize(t))
		{
			ThrowLengthError();
		}
		if(_Count > t->_Myres)
		{
			// Past the inline capacity of 7 the characters and the terminator go to the heap.
			ushort* chars = AllocateStringChars(null, _Count + 1u);
			// The release must come before _Ptr is written, because _Ptr shares storage with _Buf
			// and still holds the old heap block.
			ReleaseStringStorage(t);
			t->_Bx._Ptr = chars;
			t->_Myres = _Count;
		}
		// A capacity of 8 or more means heap storage; a 33-character string gets 34 units and
		// _Myres 33.
		ushort* target = t->_Myres < 8u ? t->_Bx._Buf : t->_Bx._Ptr;
		memcpy(target, _Ptr, _Count * 2u);
		target[_Count] = 0;
		t->_Mysize = _Count;
		return t;
	}

	internal static unsafe void ReleaseStringStorage(WideString* t)
	{
		if(t->_Myres >= 8u)
		{
			// This frees the _Myres + 1 units that were allocated, so _Myres 33 frees 68 bytes.
			DeallocateStorage(t->_Bx._Ptr, (t->_Myres + 1u) * 2u);
		}
		ConstructEmptyString(t);
	}

	/// <summary>
	/// Frees storage from AllocateStringChars or AllocateEvents; blocks of 4096 bytes or more came
	/// from AllocateAligned, which stored the raw pointer just below the block
	/// </summary>
	internal static unsafe void DeallocateStorage(void* memory, uint bytes)
	{
		// A 2100-character string needs 4202 bytes and takes this path, so the byte count must
		// equal the allocated size or the wrong pointer is freed.
		if(bytes >= 4096u)
		{
			memory = ((void**)memory)[-1];
		}
		OperatorDelete(memory, bytes);
	}

	internal static void ThrowLengthError()
	{
		throw new InvalidOperationException("The requested length is too long.");
	}
}
