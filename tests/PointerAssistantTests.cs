/*
 * Calls the two SQL Server CLR assemblies directly, as their host would. It checks that a handle
 * packs and splits the same way through PointerAssistant and HandleInfo, and that SendMail reports
 * its failures as text.
 */
using System;
using System.Data.SqlTypes;
using System.Reflection;
using Xunit;

/// <summary>The two SQL Server CLR assemblies called as their host would.</summary>
public class PointerAssistantTests
{
    [Fact]
    public void PacksAndSplitsAHandleLikeHandleInfo()
    {
        long handle = PointerAssistant.GetPointer(1, 2);
        // Type id 1 goes in the upper 32 bits and instance id 2 in the lower: 1 × 4294967296 + 2 =
        // 4294967298.
        Assert.Equal(4294967298L, handle);
        Assert.Equal(1, PointerAssistant.GetTypeID(handle));
        Assert.Equal(2, PointerAssistant.GetInstanceID(handle));
        HandleInfo info = new HandleInfo(handle);
        Assert.Equal(1, info.TypeId);
        Assert.Equal(2, info.InstanceId);
        Assert.Equal(handle, new HandleInfo(1, 2).ObjectHandle);
    }

    [Fact]
    public void ANegativeInstanceStaysInItsHalfAndUnsignedHalvesMatch()
    {
        long handle = PointerAssistant.GetPointer(1, -1);
        Assert.Equal(1, PointerAssistant.GetTypeID(handle));
        Assert.Equal(-1, PointerAssistant.GetInstanceID(handle));
        // 4294967295u has all 32 low bits set, which reads back as instance -1, so the unsigned
        // constructor builds the same handle as GetPointer(1, -1).
        HandleInfo unsigned = new HandleInfo(1u, 4294967295u);
        Assert.Equal(handle, unsigned.ObjectHandle);
        Assert.Equal(-1, unsigned.InstanceId);
    }

    [Fact]
    public void SendMailReturnsItsFailureAsTextWithoutAContextConnection()
    {
        SqlString error;
        // Without a context connection SendMail fails, and it returns the failure in error instead
        // of throwing.
        SMTPSender.SendMail(1, SqlString.Null, SqlString.Null, out error);
        Assert.False(error.IsNull);
        Assert.NotEqual("", error.Value);
    }

    [Fact]
    public void AMailWithoutABodyGoesToTheServer()
    {
        // Sender is a nested non-public type, so it is created by reflection with mail id 1 and
        // its fields are set directly.
        object sender = Activator.CreateInstance(typeof(SMTPSender).GetNestedType("Sender", BindingFlags.NonPublic), 1L);
        Ui.Set(sender, "Host", "localhost");
        Ui.Set(sender, "Port", 1);
        Ui.Set(sender, "User", "user");
        Ui.Set(sender, "Pwd", "password");
        Ui.Call(sender, "SendProc", null, "Subject", null, "to@example.com", null);
        // No SMTP server listens on port 1, so the send itself fails.
        Assert.StartsWith("E-MAIL FAILED", Ui.Get<string>(sender, "Error"));
    }
}
