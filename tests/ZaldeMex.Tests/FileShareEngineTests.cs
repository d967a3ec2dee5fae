using Xunit;

public class FileShareEngineTests
{
    [Fact]
    public void CleanNameKeepsShareSafeCharactersAndCapsAt32()
    {
        Assert.Equal("My PC", FileShareEngine.CleanName("  My PC!! "));
        Assert.Equal("", FileShareEngine.CleanName("   "));
        Assert.Equal(new string('a', 32), FileShareEngine.CleanName(new string('a', 40)));
    }
}
