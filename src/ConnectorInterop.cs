/*
 * Bridges native wrapper structures, laid out like C++ strings, vectors and an owning impl
 * pointer, to managed connector objects. Managed objects are reached through GCHandles stored in
 * root structs: Create allocates a handle with no target, Assign sets the target, Get or
 * Dereference reads it back, and Release frees it and nulls the field, so Create must come first
 * and Release last. The wrapper entry points follow the impl pointer to these roots and forward
 * calls to the data provider or to the facade's client, converting native strings and byte vectors
 * on the way. Native storage comes from the C runtime's malloc, and requests of 4096 bytes or more
 * go through AllocateAligned.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Enterprise.Ksc.Integration.Interfaces;
using WrapperPimpl = RenviliaApplicationDataProviderWrapper.RenviliaApplicationDataProviderWrapperPimpl;

internal partial class ConnectorInterop
{
	/// <summary>
	/// Releases memory through the C runtime free export; DeleteImpl passes the impl's size as the
	/// second argument.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void OperatorDelete(void* memory, uint size);

	/// <summary>
	/// Can return null, which AllocateAligned checks before using the block.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* OperatorNew(uint size);

	/// <summary>
	/// MoveString uses this to copy a whole string struct byte for byte.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "memcpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memcpy(void* destination, void* source, uint count);

	/// <summary>
	/// AllocateAligned calls this when malloc yields null.
	/// </summary>
	[DllImport("ucrtbase.dll", EntryPoint = "_invalid_parameter_noinfo_noreturn", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _invalid_parameter_noinfo_noreturn();

	/// <summary>
	/// Helper for mapping ComponentStatus to ProdCompStatus
	/// </summary>
	internal static KLCONN.ProdCompStatus ComponentToProdCompStatus(Enterprise.Ksc.Integration.ComponentStatuses.ComponentStatus status)
	{
		// Only the four listed statuses map to a native value; any other value, such as an
		// undefined integer cast to the enum, reaches the throw.
		switch(status)
		{
		case Enterprise.Ksc.Integration.ComponentStatuses.ComponentStatus.Unknown:
			return KLCONN.ProdCompStatus.PC_UNKNOWN;
		case Enterprise.Ksc.Integration.ComponentStatuses.ComponentStatus.Stopped:
			return KLCONN.ProdCompStatus.PC_NOT_RUN;
		case Enterprise.Ksc.Integration.ComponentStatuses.ComponentStatus.Running:
			return KLCONN.ProdCompStatus.PC_RUNNING;
		case Enterprise.Ksc.Integration.ComponentStatuses.ComponentStatus.Error:
			return KLCONN.ProdCompStatus.PC_ERROR;
		}
		throw new ArgumentOutOfRangeException("Unexpected ComponentStatus value.");
	}

	internal static int KscEventSeverityToSeverityValue(KscEventSeverity severity)
	{
		// Info, Warning and Error map to 1, 2 and 4; any other value throws.
		switch(severity)
		{
		case KscEventSeverity.Info:
			return 1;
		case KscEventSeverity.Warning:
			return 2;
		case KscEventSeverity.Error:
			return 4;
		}
		throw new ArgumentOutOfRangeException("Unexpected Severity value.");
	}

	internal static unsafe KLCONN.AppState GetApplicationState(RenviliaApplicationDataProviderWrapper* t)
	{
		// Follows wrapper, then impl, then the data provider root, and resolves its GCHandle; the
		// impl pointer is not checked for null here.
		return GetDataProvider(&t->m_impl._Ptr->renviliaApplicationData).GetProductState();
	}

	internal static unsafe void StopIntegration(RenviliaApplicationDataProviderWrapper* t)
	{
		GetDataProvider(&t->m_impl._Ptr->renviliaApplicationData).StopIntegration();
	}

	internal static unsafe void GetEventSettings(RenviliaApplicationDataProviderWrapper* t, EventInfoVector* events)
	{
		// The managed event settings are written into the caller's native vector through the
		// InteropConvert overload that takes an EventInfoVector.
		InteropConvert(GetConnectorFacade(&t->m_impl._Ptr->connectorFacade).GetEventSettings(), events);
	}

	internal static unsafe bool IsLicenseApplicable(RenviliaApplicationDataProviderWrapper* t, ByteVector* licenseAsByteArray)
	{
		// These entry points pass the raw impl pointer to the matching ForClient helper without a
		// null check.
		return IsLicenseApplicableForClient(t->m_impl._Ptr, licenseAsByteArray);
	}

	internal static unsafe bool IsActivationCodeApplicable(RenviliaApplicationDataProviderWrapper* t, WideString* activationCode)
	{
		return IsActivationCodeApplicableForClient(t->m_impl._Ptr, activationCode);
	}

	internal static unsafe void ApplyLicenseData(RenviliaApplicationDataProviderWrapper* t, ByteVector* licenseAsByteArray, bool isBaseKey)
	{
		ApplyLicenseToClient(t->m_impl._Ptr, licenseAsByteArray, isBaseKey);
	}

	internal static unsafe void ApplyActivationCode(RenviliaApplicationDataProviderWrapper* t, WideString* activationCode)
	{
		ApplyActivationCodeToClient(t->m_impl._Ptr, activationCode);
	}

	internal static unsafe void ReleaseImpl(RenviliaApplicationDataProviderWrapper* t)
	{
		// The pointer is read once; DeleteImpl then clears the field, so calling ReleaseImpl again
		// finds null and does nothing.
		WrapperPimpl* impl = t->m_impl._Ptr;
		if(impl != null)
		{
			DeleteImpl(&t->m_impl, impl);
		}
	}

	internal static unsafe void ApplyActivationCodeToClient(WrapperPimpl* t, WideString* activationCode)
	{
		// A capacity below 8 means the characters sit in the inline buffer; otherwise they sit in
		// the heap block. ToManagedString and IsActivationCodeApplicableForClient make the same
		// choice.
		ushort* code = activationCode->_Myres < 8u ? activationCode->_Bx._Buf : activationCode->_Bx._Ptr;
		GetConnectorFacade(&t->connectorFacade).KscClient.ApplyActivationCode(InteropConvert(code));
	}

	/// <summary>
	/// The native license bytes are copied into a managed array by ToManagedByteArray before the
	/// client sees them.
	/// </summary>
	internal static unsafe void ApplyLicenseToClient(WrapperPimpl* t, ByteVector* licenseAsByteArray, bool isBaseKey)
	{
		((Enterprise.Ksc.Integration.IKscClient)GetConnectorFacade(&t->connectorFacade).KscClient).ApplyLicense(ToManagedByteArray(licenseAsByteArray), isBaseKey);
	}

	internal static unsafe bool IsActivationCodeApplicableForClient(WrapperPimpl* t, WideString* activationCode)
	{
		ushort* code = activationCode->_Myres < 8u ? activationCode->_Bx._Buf : activationCode->_Bx._Ptr;
		return GetConnectorFacade(&t->connectorFacade).KscClient.IsActivationCodeApplicable(InteropConvert(code));
	}

	internal static unsafe bool IsLicenseApplicableForClient(WrapperPimpl* t, ByteVector* licenseAsByteArray)
	{
		return ((Enterprise.Ksc.Integration.IKscClient)GetConnectorFacade(&t->connectorFacade).KscClient).IsLicenseApplicable(ToManagedByteArray(licenseAsByteArray));
	}

	[SecuritySafeCritical]
	internal static unsafe RenviliaApplicationDataProvider GetDataProvider(DataProviderRoot* t)
	{
		// A null target gives null; a target of another type makes the cast throw
		// InvalidCastException.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		return (RenviliaApplicationDataProvider)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void ReleaseDataProviderRoot(DataProviderRoot* t)
	{
		// The handle is freed and the field nulled, so a second release on the same root throws
		// from GCHandle.FromIntPtr instead of freeing the handle twice.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		handle.Free();
		t->_handle = null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void ReleaseConnectorFacadeRoot(ConnectorFacadeRoot* t)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		handle.Free();
		t->_handle = null;
	}

	[SecuritySafeCritical]
	internal static unsafe CommonApplicationPropertiesBuilder GetPropertiesBuilder(PropertiesBuilderRoot* t)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		return (CommonApplicationPropertiesBuilder)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void ReleasePropertiesBuilderRoot(PropertiesBuilderRoot* t)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		handle.Free();
		t->_handle = null;
	}

	internal static unsafe void ClearEventVector(EventInfoVector* t)
	{
		// Each element is destroyed, then the vector is marked empty; capacity and memory stay as
		// they were.
		if(t->_Mylast != t->_Myfirst)
		{
			for(EventInfo* i = t->_Myfirst; i != t->_Mylast; i++)
			{
				DestroyEventInfo(i, 0u);
			}
		}
		t->_Mylast = t->_Myfirst;
	}

	internal static unsafe void PushBackEvent(EventInfoVector* t, EventInfo* x)
	{
		// With spare capacity the event is built at the end in place; a full vector takes the
		// reallocating path, inserting at the end.
		if(t->_Mylast != t->_Myend)
		{
			AppendEventInPlace(t, x);
		}
		else
		{
			ReallocateAndInsertEvent(t, t->_Mylast, x);
		}
	}

	internal static unsafe void AppendEventInPlace(EventInfoVector* t, EventInfo* _Val)
	{
		// The caller must ensure there is room, as PushBackEvent does by comparing _Mylast with
		// _Myend.
		ConstructEventInfo(t->_Mylast, _Val);
		t->_Mylast = t->_Mylast + 1;
	}

	internal static unsafe void ReleaseImplPointer(ImplPointer* t)
	{
		WrapperPimpl* impl = t->_Ptr;
		if(impl != null)
		{
			DeleteImpl(t, impl);
		}
	}

	[SecuritySafeCritical]
	internal static unsafe RenviliaApplicationDataProvider DereferenceDataProviderRoot(DataProviderRoot* t)
	{
		// Same lookup as GetDataProvider.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		return (RenviliaApplicationDataProvider)handle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe DataProviderRoot* AssignDataProviderRoot(DataProviderRoot* t, RenviliaApplicationDataProvider provider)
	{
		// Requires a handle made by CreateDataProviderRoot; it swaps the target without allocating
		// a new handle and returns t for chaining.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		handle.Target = provider;
		return t;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal static unsafe DataProviderRoot* CreateDataProviderRoot(DataProviderRoot* t)
	{
		// The handle starts with no target and lives until ReleaseDataProviderRoot; the root holds
		// the only record of it.
		IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		t->_handle = handle.ToPointer();
		return t;
	}

	[SecuritySafeCritical]
	internal static unsafe Renvilia.Ksc.Integration.RenviliaConnectorFacade GetConnectorFacade(ConnectorFacadeRoot* t)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		return (Renvilia.Ksc.Integration.RenviliaConnectorFacade)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe ConnectorFacadeRoot* AssignConnectorFacadeRoot(ConnectorFacadeRoot* t, Renvilia.Ksc.Integration.RenviliaConnectorFacade facade)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		handle.Target = facade;
		return t;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe ConnectorFacadeRoot* CreateConnectorFacadeRoot(ConnectorFacadeRoot* t)
	{
		IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		t->_handle = handle.ToPointer();
		return t;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe PropertiesBuilderRoot* AssignPropertiesBuilderRoot(PropertiesBuilderRoot* t, CommonApplicationPropertiesBuilder builder)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(t->_handle));
		handle.Target = builder;
		return t;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe PropertiesBuilderRoot* CreatePropertiesBuilderRoot(PropertiesBuilderRoot* t)
	{
		IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		t->_handle = handle.ToPointer();
		return t;
	}

	internal static unsafe void DestroyEventRange(EventInfoVector* t, EventInfo* _First, EventInfo* _Last)
	{
		// Destroys the half-open range from _First up to, but not including, _Last; t is not used.
		for(EventInfo* i = _First; i != _Last; i++)
		{
			DestroyEventInfo(i, 0u);
		}
	}

	/// <summary>
	/// Dispose the pImpl and memory deallocation to make the app not leak memory
	/// </summary>
	internal static unsafe void DeleteImpl(ImplPointer* t, WrapperPimpl* _Ptr)
	{
		if(_Ptr != null)
		{
			// The contents are destroyed before the block is freed, since they live inside it.
			DestroyImplContents(_Ptr);
			// The size must match the size the impl object was allocated with.
			OperatorDelete(_Ptr, (uint)sizeof(WrapperPimpl));
			// Clearing the pointer makes a second release do nothing.
			t->_Ptr = null;
		}
	}

	internal static unsafe void MoveString(WideString* t, WideString* _Right)
	{
		// The 24 bytes cover the whole string struct, so t takes over any heap buffer the source
		// held.
		memcpy(t, _Right, 24u);

		// The source is then reset to an empty inline string with size 0, capacity 7 and a
		// terminator at index 0, so it no longer refers to the buffer t now owns.
		_Right->_Mysize = 0u;

		_Right->_Myres = 7u;

		_Right->_Bx._Buf[0] = 0;
	}

	internal static unsafe WideString* MoveAssignString(WideString* t, WideString* _Right)
	{
		// Without this guard a self-move would release the very storage it is about to move.
		if(t != _Right)
		{
			ReleaseStringStorage(t);
			MoveString(t, _Right);
		}
		return t;
	}

	internal static unsafe void ActivateStringBuffer(WideStringBuffer* _Pnew)
	{
	}

	internal static unsafe uint MaxStringSize(WideString* t)
	{
		// A fixed upper bound, independent of t.
		return 2147483646u;
	}

	internal static unsafe ushort* AllocateStringChars(WideStringAllocator* t, uint _Count)
	{
		// The limit keeps the byte count within 32 bits: 2147483647 chars doubles to 4294967294
		// bytes.
		if(_Count > 2147483647u)
		{
			ThrowLengthError();
		}
		uint bytes = _Count * 2u;
		void* memory;
		// For example, 3000 chars is 6000 bytes and takes the aligned path, 10 chars is 20 bytes
		// and uses malloc, and 0 chars returns null.
		if(bytes >= 4096u)
		{
			memory = AllocateAligned(bytes);
		}
		else if(bytes != 0u)
		{
			memory = OperatorNew(bytes);
		}
		else
		{
			memory = null;
		}
		return (ushort*)memory;
	}

	internal static unsafe void ToNativeString(string @string, WideString* outputString)
	{
		// Null is treated as empty. The unmanaged copy is only temporary: AssignString copies
		// Length chars into the output before the copy is freed.
		string text = (@string == null) ? string.Empty : @string;
		ushort* chars = (ushort*)Marshal.StringToHGlobalUni(text).ToPointer();
		AssignString(outputString, chars, (uint)text.Length);
		Marshal.FreeHGlobal(new IntPtr(chars));
	}

	internal static unsafe string ToManagedString(WideString* str)
	{
		ushort* chars;
		if(str->_Myres < 8u)
		{
			chars = str->_Bx._Buf;
		}
		else
		{
			chars = str->_Bx._Ptr;
		}

		return InteropConvert(chars);
	}

	internal static unsafe uint CalculateEventGrowth(EventInfoVector* t, uint _Newsize)
	{
		// Pointer subtraction gives the capacity in elements, not bytes.
		uint _Oldcapacity = (uint)(t->_Myend - t->_Myfirst);

		const uint _Max = 76695844u;
		// Growth is by half: with capacity 10 the increment is 5 and the candidate is 15, so a
		// request for 11 gets 15 while a request for 20 gets 20.
		uint _Increment = _Oldcapacity / 2;
		// Written as a subtraction so the comparison cannot overflow; when growing by half would
		// pass the limit, the limit is returned.
		if(_Oldcapacity > _Max - _Increment)
		{
			return _Max;
		}
		uint _Geometric = _Increment + _Oldcapacity;
		if(_Geometric >= _Newsize)
		{
			return _Geometric;
		}
		return _Newsize;
	}

	internal static unsafe EventInfo* AllocateEvents(EventInfoAllocator* t, uint _Count)
	{
		// At the limit, 76695844 * 56 = 4294967264 bytes, which still fits in a uint. For example,
		// 100 events need 5600 bytes and take the aligned path, while 10 events need 560 bytes and
		// use malloc.
		if(_Count > 76695844u)
		{
			ThrowLengthError();
		}
		uint bytes = _Count * 56u;
		void* memory;
		if(bytes >= 4096u)
		{
			memory = AllocateAligned(bytes);
		}
		else if(bytes != 0u)
		{
			memory = OperatorNew(bytes);
		}
		else
		{
			memory = null;
		}
		return (EventInfo*)memory;
	}

	internal static unsafe void* AllocateAligned(uint _Bytes)
	{
		// The 39 bytes of padding cover up to 31 bytes of alignment shift plus the stored 8-byte raw
		// pointer. The check below catches unsigned wraparound when the request is close to the
		// 32-bit limit.
		uint padded = _Bytes + 39u;
		if(padded <= _Bytes)
		{
			ThrowLengthError();
		}
		void* raw = OperatorNew(padded);
		if(raw != null)
		{
			// Adding 39 and clearing the low five bits, at full pointer width, gives a 32-byte aligned
			// address that always leaves at least 8 bytes below it. For example, a raw pointer 0x1004
			// becomes 0x1020, leaving 28 bytes of slack.
			void* aligned = (void*)(((ulong)raw + 39u) & ~31ul);
			((void**)aligned)[-1] = raw;

			return aligned;
		}

		// A null from malloc goes to the C runtime's invalid-parameter handler.
		_invalid_parameter_noinfo_noreturn();
		return null;
	}

	internal static unsafe void DestroyEventElements(EventInfoBuffer* t)
	{
		// Unlike ClearEventVector, this leaves _Mylast where it was, so the buffer still records
		// the destroyed elements.
		if(t->_Mylast != t->_Myfirst)
		{
			for(EventInfo* i = t->_Myfirst; i != t->_Mylast; i++)
			{
				DestroyEventInfo(i, 0u);
			}
		}
	}

	internal static unsafe void AppendEventToBuffer(EventInfoBuffer* t, EventInfo* _Val)
	{
		// There is no capacity check, so the caller must have reserved room for one more element.
		ConstructEventInfo(t->_Mylast, _Val);
		t->_Mylast = t->_Mylast + 1;
	}
}
