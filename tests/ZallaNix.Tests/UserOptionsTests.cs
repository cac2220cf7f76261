/*
 * Checks that the McpFeedback option reads its default of true until it is set, then reads false.
 */
using Xunit;
using ZallaNix.Customization;

namespace ZallaNix.Tests
{
    public class UserOptionsTests
    {
        [Fact]
        public void OptionReadsItsDefaultUntilSetThenWhatWasSet()
        {
            Assert.True(UserOptions.McpFeedback);
            UserOptions.McpFeedback = false;
            Assert.False(UserOptions.McpFeedback);
        }
    }
}
