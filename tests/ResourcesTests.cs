/*
 * Checks the built setup assembly against its resources and version. Each string property of the
 * generated Properties.Resources class must exist in the Resources.resx found in the test output
 * folder and must have the same value there. The Model's Version must equal a fixed file version,
 * which FriendlyVersion shows with a leading v.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Cyteza.Ets4.Setup.Tests
{
    public class ResourcesTests
    {
        /// <summary>
        /// Every string that Properties.Resources reads comes out of the built assembly with the
        /// value that the resx gives it, so a missing or misnamed resource fails.
        /// </summary>
        [Fact]
        public void EveryResourceStringHasItsResxValue()
        {
            var resx = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources.resx"));
            // Maps each data element's name attribute to the text of its value element.
            var values = resx.Root.Elements("data").ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"));
            var properties = typeof(PackageInfo).Assembly.GetType("Cyteza.Ets4.Setup.Properties.Resources")
                .GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(string)).ToList();

            // This count must change whenever a string resource is added or removed.
            Assert.Equal(35, properties.Count);
            foreach (var property in properties)
            {
                Assert.True(values.ContainsKey(property.Name), property.Name);
                Assert.Equal(values[property.Name], (string)property.GetValue(null));
            }
        }

        [Fact]
        public void VersionIsTheFileVersionThatFriendlyVersionShows()
        {
            var model = new Model(null);

            // This expected version must be updated whenever the assembly's file version changes.
            Assert.Equal(new Version(4, 1, 3013, 28208), model.Version);
            Assert.Equal("v" + model.Version, model.FriendlyVersion);
        }
    }
}
