/*
 * Unit tests for entity id parsing and path escaping, for analog conversion, scaling and ramping,
 * and the until helper that the other test classes import to poll for a condition within a
 * deadline.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class EntityTests
    {
        /// <summary>
        /// A slashed id splits at its first slash: the domain comes before it, and the name keeps
        /// the rest, later slashes included; here the key is obstruction. Hyphenated ids count as
        /// legacy, and the space in the key becomes an underscore.
        /// </summary>
        [Fact]
        public void ParsesSlashedAndHyphenatedIds()
        {
            var slashed = RatgdoEntity.parse("binary_sensor/Garage/Obstruction");
            Assert.Equal("binary_sensor", slashed.Domain);
            Assert.Equal("Garage/Obstruction", slashed.Name);
            Assert.Equal("obstruction", slashed.Key);
            Assert.False(slashed.isLegacy);

            var hyphenated = RatgdoEntity.parse("text_sensor-firmware version");
            Assert.Equal("text_sensor", hyphenated.Domain);
            Assert.Equal("firmware_version", hyphenated.Key);
            Assert.True(hyphenated.isLegacy);
        }

        /// <summary>
        /// A missing domain, a missing name, no separator and blank input each give null.
        /// </summary>
        [Theory]
        [InlineData("cover/")]
        [InlineData("/door")]
        [InlineData("cover")]
        [InlineData(" ")]
        public void RejectsIdsWithoutDomainOrName(string id)
        {
            Assert.Null(RatgdoEntity.parse(id));
        }

        /// <summary>
        /// Each segment is escaped on its own, so the slashes between segments survive while a
        /// space becomes %20 and an ampersand %26. A null action leaves off the last segment, and
        /// key trims, lower-cases and joins words with an underscore.
        /// </summary>
        [Fact]
        public void EscapesEachPathSegment()
        {
            var entity = RatgdoEntity.parse("cover/Garage Door/a&b");
            Assert.Equal("cover/Garage%20Door/a%26b/open", entity.path("open"));
            Assert.Equal("cover/Garage%20Door/a%26b", entity.path(null));
            Assert.Equal("garage_door", RatgdoEntity.key(" Garage Door "));
        }
    }

    public class AnalogTests
    {
        /// <summary>
        /// 0 to 100 percent maps onto 0 to 65535 and back, with 50 giving 32900. Scale maps 5 from
        /// 0..10 to 50 in 0..100, and from the zero-width range 3..3 it gives 7, the low end of
        /// 7..9.
        /// </summary>
        [Fact]
        public void ConvertsPercentAndScales()
        {
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(0));
            Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(0, SOLNOTECAnalog.FromCrestron(0));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            Assert.Equal(7, SOLNOTECAnalog.Scale(5, 3, 3, 7, 9));
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
        }

        /// <summary>
        /// The last value heard from onAnalog and uShortValue must both end at the ramp target of
        /// 1000.
        /// </summary>
        [Fact]
        public void RampReachesItsTarget()
        {
            using var analog = new SOLNOTECAnalog();
            int heard = 0;
            analog.onAnalog += value => heard = value;
            analog.Ramp(1000);
            Assert.True(until(() => heard == 1000, 6000));
            Assert.Equal(1000, analog.uShortValue);
        }

        /// <summary>
        /// With 10 ms timers, Raise climbs to Max 5 and stays there, as the check 100 ms later
        /// confirms. Raise(false) releases it before Lower descends to Min 2.
        /// </summary>
        [Fact]
        public void RaiseAndLowerStopAtTheirLimits()
        {
            using var analog = new SOLNOTECAnalog { Min = 2, Max = 5, startTimer = 10, incrementTimer = 10 };
            analog.uShortValue = 3;
            analog.Raise(true);
            Assert.True(until(() => analog.uShortValue == 5, 3000));
            Thread.Sleep(100);
            Assert.Equal(5, analog.uShortValue);
            analog.Raise(false);

            analog.Lower(true);
            Assert.True(until(() => analog.uShortValue == 2, 3000));
            Thread.Sleep(100);
            Assert.Equal(2, analog.uShortValue);
        }

        /// <summary>
        /// Polls every 20 ms and returns false once the deadline has passed. The condition is
        /// tested before the clock, so a condition that is already true returns at once.
        /// </summary>
        internal static bool until(Func<bool> done, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
