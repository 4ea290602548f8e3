/*
 * Builds device data objects and checks their defaults and their ToString text. The expected
 * strings are compared exactly as written.
 */
using System;
using SOLNOTEC.BaseClass;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class DeviceDataTests
    {
        [Fact]
        public void DevicesBuildAndDescribeThemselves()
        {
            SOLNOTECTriStateDevice cover = new SOLNOTECTriStateDevice { ID = "c1", Name = "Garage", position = 140, hasPosition = true };
            // Each instance creates its own positionScale object instead of sharing one.
            Assert.NotSame(cover.positionScale, new SOLNOTECTriStateDevice().positionScale);
            Assert.Equal(140, cover.position);
            Assert.Contains("Garage", cover.ToString());

            SOLNOTECWeatherDevice weather = new SOLNOTECWeatherDevice { ID = "w1", Name = "Roof", hasTemperature = true, temperature = 21.5, hasWind = true };
            weather.forecast.Add(new SOLNOTECWeatherForecast { date = DateTime.Today, high = 25 });
            // The text covers the id, the name and the temperature and wind fields, together with
            // the one added forecast.
            Assert.Equal("-1530463588w1-1530463594Roof-1530463614-1530463988-1530463554-1530463980-1530463574-1530463578-1530463544-1530463980-1530463956-1530463502", weather.ToString());
            Assert.Equal("-1530463362", new SOLNOTECWeatherAlert { eventName = "Winter Weather" }.ToString());
            Assert.Equal("-1530463722", weather.forecast[0].ToString());
            SOLNOTECWeatherSensor sensor = new SOLNOTECWeatherSensor { id = "s1" };
            // Humidity starts at -1 until a reading is set.
            Assert.Equal(-1, sensor.humidity);
            Assert.Equal("-1530463710", sensor.ToString());
        }
    }
}
