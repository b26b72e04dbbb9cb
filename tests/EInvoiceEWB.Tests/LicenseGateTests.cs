/*
 * Checks LicenseGate.IsPremiumUser and EwbService.ShouldGenerateEwb against a fake host. Each test
 * puts a plugin object, made without running its constructor, into the static
 * EInvoiceEWBPlugin.Instance through reflection. It subscribes a delegate to RaisePluginEvent that
 * sets args.Result. The value of Instance at construction is restored in Dispose, so each test
 * leaves the static as it found it.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using EInvoiceEWB.Services;
using InventoryPlusPlugIn;
using Xunit;

namespace EInvoiceEWB.Tests
{
    /// <summary>
    /// The e-way bill is a premium feature: the module asks the host through RaisePluginEvent.
    /// </summary>
    public class LicenseGateTests : IDisposable
    {
        private static readonly PropertyInfo _instanceProperty = typeof(EInvoiceEWBPlugin).GetProperty(nameof(EInvoiceEWBPlugin.Instance));
        /// <summary>
        /// Read once for each test, because xUnit creates a new class instance for every test.
        /// </summary>
        private readonly object _previousInstance = _instanceProperty.GetValue(null);

        public void Dispose()
        {
            _instanceProperty.SetValue(null, _previousInstance);
        }

        /// <summary>Makes a loaded module (without its WPF start-up) whose host answers with host.</summary>
        private static void LoadModule(Action<PluginEventArgs> host)
        {
            // GetUninitializedObject runs no constructor or field initializer, so the plugin
            // starts with no event subscribers.
            var plugin = (EInvoiceEWBPlugin)FormatterServices.GetUninitializedObject(typeof(EInvoiceEWBPlugin));
            if (host != null)
            {
                plugin.RaisePluginEvent += (sender, args) => host(args);
            }
            _instanceProperty.SetValue(null, plugin);
        }

        [Fact]
        public void WithoutHostAnswerThereIsNoEwbEvenAboveThreshold()
        {
            // With no loaded module, the licence check fails, and no EWB is asked for even at
            // 75,000 with a vehicle.
            _instanceProperty.SetValue(null, null);
            Assert.False(LicenseGate.IsPremiumUser());
            Assert.False(EwbService.ShouldGenerateEwb(75000m, "MH12AB1234", null));

            // A module with no handler on its event gets no answer, which must count as not
            // premium.
            LoadModule(null);
            Assert.False(LicenseGate.IsPremiumUser());
            Assert.False(EwbService.ShouldGenerateEwb(75000m, "MH12AB1234", null));
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        [InlineData("true", false)]
        public void OnlyABooleanTrueFromTheHostCountsAsPremium(object answer, bool premium)
        {
            // The handler records what it was asked and as which plugin type, so the request sent
            // to the host can be checked.
            string question = null;
            PluginType askedAs = PluginType.Hook;
            LoadModule(args =>
            {
                question = (string)args.param.Action;
                askedAs = args.pluginType;
                args.Result = answer;
            });

            Assert.Equal(premium, LicenseGate.IsPremiumUser());
            Assert.Equal("IsPremiumUser", question);
            Assert.Equal(PluginType.EInvoiceEWB, askedAs);
            // With the licence, 75,000 alone is expected to ask for an EWB.
            Assert.Equal(premium, EwbService.ShouldGenerateEwb(75000m, null, null));
        }

        /// <summary>With the licence, the default 50,000 threshold or any transport detail asks for an EWB.</summary>
        [Theory]
        [InlineData(49999.99, null, null, false)]
        [InlineData(50000, null, null, true)]
        [InlineData(10000, "MH12AB1234", null, true)]
        [InlineData(10000, " ", "27AAPFU0939F1ZV", true)]
        public void PremiumEwbNeedsThresholdOrTransportDetails(double amount, string vehicleNo, string transporterId, bool expected)
        {
            // 49,999.99 stays below the threshold and 50,000 reaches it, so the threshold is
            // inclusive. At 10,000, a vehicle or a transporter ID alone asks for an EWB, even when
            // the vehicle is blank.
            LoadModule(args => args.Result = true);

            Assert.Equal(expected, EwbService.ShouldGenerateEwb((decimal)amount, vehicleNo, transporterId));
        }
    }
}
