/*
 * Loads the assembly the way Grasshopper does: it creates the single GH_AssemblyInfo type and
 * every non-abstract document object through their parameterless constructors. It then checks the
 * shared name, version, icons, category, unique GUIDs and version message across all 42 objects.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Xunit;

namespace Ultralight.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void AssemblyInfoAndEveryObjectLoadAsGrasshopperLoadsThem()
        {
            var assembly = typeof(AssemblyInfo).Assembly;
            var info = (GH_AssemblyInfo)Activator.CreateInstance(assembly.GetTypes().Single(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)));
            Assert.Equal("Welretro Ultralight", info.Name);
            Assert.Equal("1.5.1", info.Version);
            Assert.NotNull(info.Icon);

            var objects = assembly.GetTypes().Where(t => typeof(GH_DocumentObject).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (GH_DocumentObject)Activator.CreateInstance(t)).ToList();
            Assert.Equal(42, objects.Count);
            Assert.All(objects, o => Assert.Equal("Welretro Ultralight", o.Category));
            Assert.All(objects, o => Assert.NotNull(o.Icon_24x24));
            // Distinct GUIDs equal the object count, so no two objects share a ComponentGuid.
            Assert.Equal(objects.Count, objects.Select(o => o.ComponentGuid).Distinct().Count());
            var components = objects.OfType<GH_Component>().ToList();
            Assert.All(components, c => Assert.StartsWith("Welretro Ultralight  1.5.1", c.Message));
            // The render image preview is the one component allowed to have no parameters at all.
            Assert.All(components, c => Assert.True(c.Params.Input.Count + c.Params.Output.Count > 0 || c is GH_Spec_RenderImagePreview));
            Assert.Equal("Welretro Ultralight  1.5.1", Config.VersionHint);
        }
    }
}
