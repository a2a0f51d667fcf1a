/*
 * Checks that Tools.ClearHtml keeps each div's text and ends it with the platform line break.
 */
using System;
using Xunit;

namespace TerminalInstallClient.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void ClearHtmlTurnsDivsIntoLines()
        {
            Assert.Equal("a" + Environment.NewLine + "b" + Environment.NewLine, Tools.ClearHtml("<div>a</div><div>b</div>"));
        }
    }
}
