using EInvoiceEWB.Services;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>Transit distance of the e-way bill from the PIN district table.</summary>
    public class PinDistanceTests
    {
        [Fact]
        public void PinsInDifferentDistrictsGiveStraightLineDistance()
        {
            // New Delhi to Bengaluru is about 1,740 km in a straight line.
            Assert.InRange(PinDistanceService.ResolvePostalDistance("110001", "560001", 25), 1650, 1800);
            Assert.InRange(PinDistanceService.ResolvePostalDistance(" 560001 ", "110001", 25), 1650, 1800);
        }

        [Theory]
        [InlineData("560001", "560025")]
        [InlineData("11000", "560001")]
        [InlineData("110001", "5600011")]
        [InlineData("999001", "560001")]
        [InlineData("110001", null)]
        public void SameDistrictOrBadPinGivesDefault(string fromPin, string toPin)
        {
            Assert.Equal(37, PinDistanceService.ResolvePostalDistance(fromPin, toPin, 37));
        }
    }
}
