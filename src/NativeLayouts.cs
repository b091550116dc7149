/*
 * Declares blittable structs that match the host's memory layouts, so unsafe code can read and
 * write host objects through pointers. A WideString holds either an inline buffer or a heap
 * pointer in the same 16 bytes, followed by its size and capacity. The vectors are triples of
 * first, last and end pointers. Each root holds one opaque handle, and the wrapper reaches its
 * three roots through a single impl pointer.
 */
using System.Runtime.InteropServices;
using WrapperPimpl = RenviliaApplicationDataProviderWrapper.RenviliaApplicationDataProviderWrapperPimpl;

// The native layouts the host hands over, written out for 64-bit machines.

[StructLayout(LayoutKind.Explicit)]
internal unsafe struct WideStringBuffer
{
	/// <summary>
	/// Both fields sit at offset 0, so only one is live: _Myres below 8 selects _Buf, and 8 or more
	/// selects _Ptr.
	/// </summary>
	[FieldOffset(0)]
	internal fixed ushort _Buf[8];

	[FieldOffset(0)]
	internal ushort* _Ptr;
}

internal struct WideString
{
	internal WideStringBuffer _Bx;
	internal uint _Mysize;
	internal uint _Myres;
}

/// <summary>
/// Takes 56 bytes: two 24-byte strings and two 4-byte ints, the entry size used when event storage
/// is freed.
/// </summary>
internal struct EventInfo
{
	internal WideString eventType;
	internal WideString displayName;
	internal int severityValue;
	internal int storageDays;
}

internal unsafe struct ByteVector
{
	internal byte* _Myfirst;
	internal byte* _Mylast;
	internal byte* _Myend;
}

internal unsafe struct EventInfoVector
{
	internal EventInfo* _Myfirst;
	internal EventInfo* _Mylast;
	internal EventInfo* _Myend;
}

internal unsafe struct EventInfoBuffer
{
	internal EventInfo* _Myfirst;
	internal EventInfo* _Mylast;
}

internal struct EventInfoAllocator
{
}

internal struct WideStringAllocator
{
}

internal unsafe struct DataProviderRoot
{
	internal void* _handle;
}

internal unsafe struct ConnectorFacadeRoot
{
	internal void* _handle;
}

internal unsafe struct PropertiesBuilderRoot
{
	internal void* _handle;
}

internal unsafe struct ImplPointer
{
	internal WrapperPimpl* _Ptr;
}

internal struct RenviliaApplicationDataProviderWrapper
{
	internal ImplPointer m_impl;

	internal struct RenviliaApplicationDataProviderWrapperPimpl
	{
		internal DataProviderRoot renviliaApplicationData;
		internal ConnectorFacadeRoot connectorFacade;
		internal PropertiesBuilderRoot propertiesBuilder;
	}
}
