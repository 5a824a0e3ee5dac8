using JalnoRo.Core.Setup;
using Xunit;

namespace JalnoRo.Tests;

public class SetupTests
{
    [Fact]
    public void Pseudo_console_text_is_stripped_and_the_console_needs_windows()
    {
        Assert.Equal("red  ok\r\n>", ConPty.Strip("\e[31mred\e[0m \e]0;başlık\a ok\e[?25l\r\n\e]8;;x\e\\>"));
        Assert.Throws<DllNotFoundException>(() => new ConPty("cmd /c echo hi", TestEnv.DataDir, null));
    }
}
