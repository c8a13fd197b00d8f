/*
 * Does the host's part for PointerAssistant and SMTPSender, SQL Server CLR assemblies: calls the
 * SQL functions with the numbers given and SendMail for a mail id, and prints what they return.
 * usage: SqlHostExample.exe <type id> <instance id> <mail id>
 */
using System;
using System.Data.SqlTypes;

static class Program
{
    static void Main(string[] args)
    {
        int typeId = int.Parse(args[0]), instanceId = int.Parse(args[1]);
        long handle = PointerAssistant.GetPointer(typeId, instanceId);
        Console.WriteLine("GetPointer({0}, {1}) = {2}", typeId, instanceId, handle);
        Console.WriteLine("GetTypeID = {0}, GetInstanceID = {1}", PointerAssistant.GetTypeID(handle), PointerAssistant.GetInstanceID(handle));
        HandleInfo info = new HandleInfo(handle);
        Console.WriteLine("HandleInfo: TypeId = {0}, InstanceId = {1}", info.TypeId, info.InstanceId);

        SqlString error;
        SMTPSender.SendMail(long.Parse(args[2]), SqlString.Null, SqlString.Null, out error);
        Console.WriteLine("SendMail({0}): {1}", args[2], error.IsNull ? "sent" : error.Value);
    }
}
