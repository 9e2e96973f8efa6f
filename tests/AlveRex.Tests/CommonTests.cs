using AlveRex.Common;
using Xunit;

namespace AlveRex.Tests
{
    public class CommonTests
    {
        [Fact]
        public void FormatUserIDReadsTheIdOfAUserFieldValue()
        {
            Assert.Equal(3, MasterListItem.FormatUserID("3;#Ann Lee"));
            Assert.Equal(12, MasterListItem.FormatUserID("12;#Bob"));
        }
    }
}
