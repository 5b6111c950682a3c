/*
 * Checks IsValid on TimeRenderRequest and OrbitRenderRequest. A request that cannot be drawn
 * returns false and puts a specific message in its out parameter, while a drawable one returns
 * true with a null message. The time-chart cases are listed as request and expected-text pairs and
 * checked in one loop.
 */
using System;
using System.Collections.Generic;
using DataAcquisition.Services.Charts.Models;
using Xunit;

namespace DataAcquisition.Tests.Charts
{
    /// <summary>What the renderers refuse to draw, through the requests' IsValid.</summary>
    public class RenderRequestTests
    {
        /// <summary>
        /// Builds a channel whose timestamp and value arrays are sized separately, so a test can
        /// produce a length mismatch or an empty channel.
        /// </summary>
        private static TimeChannelData Channel(int times, int values) => new TimeChannelData
        {
            Name = "ai0",
            Timestamps = new DateTime[times],
            Values = new double[values],
        };

        [Fact]
        public void TimeRequest_IsValid_RefusesWhatCannotBeDrawn()
        {
            var cases = new (TimeRenderRequest Request, string Error)[]
            {
                (new TimeRenderRequest(), "Aucun canal à afficher"),
                (new TimeRenderRequest { Channels = { Channel(0, 0) } }, "Aucune donnée à afficher"),
                (new TimeRenderRequest { Channels = { Channel(3, 2) } }, "Canal 'ai0' : 3 temps pour 2 valeurs"),
                (new TimeRenderRequest { Channels = { Channel(2, 2) }, AutoScaleY = false, YMin = 1, YMax = 1 }, "Plage Y vide : 1 ≥ 1"),
            };
            foreach (var (request, expected) in cases)
            {
                Assert.False(request.IsValid(out string error));
                Assert.Equal(expected, error);
            }

            // One channel with data is enough: an empty channel beside it does not make the
            // request invalid.
            var drawable = new TimeRenderRequest { Channels = { Channel(2, 2), Channel(0, 0) } };
            Assert.True(drawable.IsValid(out string none));
            Assert.Null(none);
        }

        [Fact]
        public void OrbitRequest_IsValid_RefusesWhatCannotBeDrawn()
        {
            Assert.False(new OrbitRenderRequest { SignalXData = new double[3] }.IsValid(out string noY));
            Assert.Equal("Aucune donnée X/Y à afficher", noY);
            // The message gives the X length first and then the Y length, here 3 and 2.
            Assert.False(new OrbitRenderRequest { SignalXData = new double[3], SignalYData = new double[2] }.IsValid(out string lengths));
            Assert.Equal("X et Y de longueurs différentes : 3 et 2", lengths);

            Assert.True(new OrbitRenderRequest { SignalXData = new double[3], SignalYData = new double[3] }.IsValid(out _));
        }
    }
}
