using Xunit;

public class PointerAssistantTests
{
    [Fact]
    public void PacksAndSplitsAHandle()
    {
        long handle = PointerAssistant.GetPointer(1, 2);
        Assert.Equal(4294967298L, handle);
        Assert.Equal(1, PointerAssistant.GetTypeID(handle));
        Assert.Equal(2, PointerAssistant.GetInstanceID(handle));
    }
}
