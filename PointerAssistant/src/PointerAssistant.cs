/*
 * Packs a 32-bit type number and a 32-bit instance number into one 64-bit handle, and splits such
 * a handle back into its halves. The static methods are exposed to SQL Server as scalar functions,
 * and HandleInfo does the same conversions for application code. Both build the handle by copying
 * bytes through BitConverter, so packing and splitting stay consistent with each other.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;



public class PointerAssistant
{

	[Microsoft.SqlServer.Server.SqlFunction(
		DataAccess = Microsoft.SqlServer.Server.DataAccessKind.None,
		IsDeterministic = true,
		IsPrecise = false,
		Name = "GetPointer",
		SystemDataAccess = Microsoft.SqlServer.Server.SystemDataAccessKind.None
	)]
	public static long GetPointer(int typeId, int instanceId)
	{
		byte[] typeIdBytes;
		byte[] instanceIdBytes;
		byte[] ptrBytes;

		typeIdBytes = BitConverter.GetBytes(typeId);
		instanceIdBytes = BitConverter.GetBytes(instanceId);
		ptrBytes = new byte[8];

		// Type bytes fill the upper four bytes and instance bytes the lower four; on a
		// little-endian machine typeId 1 and instanceId 2 give 4294967298 (0x0000000100000002).
		typeIdBytes.CopyTo(ptrBytes, 4);
		instanceIdBytes.CopyTo(ptrBytes, 0);
		long retVal = BitConverter.ToInt64(ptrBytes, 0);
		return retVal;
	}
	
	[Microsoft.SqlServer.Server.SqlFunction(
		DataAccess = Microsoft.SqlServer.Server.DataAccessKind.None,
		IsDeterministic = true,
		IsPrecise = false,
		Name = "GetTypeID",
		SystemDataAccess = Microsoft.SqlServer.Server.SystemDataAccessKind.None
	)]
	public static int GetTypeID(long pointer)
	{
		byte[] ptrBytes;

		ptrBytes = BitConverter.GetBytes(pointer);
		// Reads the same four bytes that GetPointer filled with the type, so a handle splits back
		// into the values it was packed from.
		Int32 retVal = BitConverter.ToInt32(ptrBytes, 4);
		return retVal;
	}
	
	[Microsoft.SqlServer.Server.SqlFunction(
		DataAccess = Microsoft.SqlServer.Server.DataAccessKind.None,
		IsDeterministic = true,
		IsPrecise = false,
		Name = "GetInstanceID",
		SystemDataAccess = Microsoft.SqlServer.Server.SystemDataAccessKind.None
	)]
	public static int GetInstanceID(long pointer)
	{
		byte[] ptrBytes;

		ptrBytes = BitConverter.GetBytes(pointer);
		// The bytes are copied raw, so a negative instance such as -1 becomes the low half
		// 0xFFFFFFFF without spilling into the type half, and comes back as -1.
		Int32 retVal = BitConverter.ToInt32(ptrBytes, 0);
		return retVal;
	}
	
}


/// <summary>
/// Holds a handle together with its two halves, using the same byte layout as the database
/// functions.
/// </summary>
public struct HandleInfo
{
	private long objectHandle;
	private int typeId;
	private int instanceId;



	public HandleInfo(long objectHandle)
	{
		this.objectHandle = objectHandle;
		byte[] ptrBytes = BitConverter.GetBytes(objectHandle);
		this.typeId = BitConverter.ToInt32(ptrBytes, 4);
		this.instanceId = BitConverter.ToInt32(ptrBytes, 0);
	}

	public HandleInfo(int typeId, int instanceId)
	{
		this.typeId = typeId;
		this.instanceId = instanceId;
		byte[] typeIdBytes = BitConverter.GetBytes(typeId);
		byte[] instanceIdBytes = BitConverter.GetBytes(instanceId);
		byte[] ptrBytes = new byte[8];

		typeIdBytes.CopyTo(ptrBytes, 4);
		instanceIdBytes.CopyTo(ptrBytes, 0);
		this.objectHandle = BitConverter.ToInt64(ptrBytes, 0);
	}

	/// <summary>
	/// The unsigned bits are reinterpreted as signed, so 4294967295 is stored as -1, and the handle
	/// matches the one the int constructor gives for -1.
	/// </summary>
	public HandleInfo(uint typeId, uint instanceId)
	{
		byte[] typeIdBytes = BitConverter.GetBytes(typeId);
		byte[] instanceIdBytes = BitConverter.GetBytes(instanceId);
		byte[] ptrBytes = new byte[8];

		this.typeId = BitConverter.ToInt32(typeIdBytes, 0);
		this.instanceId = BitConverter.ToInt32(instanceIdBytes, 0);

		typeIdBytes.CopyTo(ptrBytes, 4);
		instanceIdBytes.CopyTo(ptrBytes, 0);
		this.objectHandle = BitConverter.ToInt64(ptrBytes, 0);
	}


	public long ObjectHandle
	{
		get
		{
			return this.objectHandle;
		}
	} // End Property


	public int TypeId
	{
		get
		{
			return this.typeId;
		}
	} // End Property

	public int InstanceId
	{
		get
		{
			return this.instanceId;
		}
	} // End Property

} // End Structure HandleInfo
