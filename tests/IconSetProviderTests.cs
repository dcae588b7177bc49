/*
 * Checks that the icon set chosen for a node visual ignores the case of the type id; Assert.Same
 * compares by reference, so each pair must yield the same instance.
 */
using System.Threading.Tasks;
using Xunit;

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// The rules of the icon sets (AccessIconSetProvider).
    /// </summary>
    public class IconSetProviderTests
    {
        [Fact]
        public async Task AmcFamilyNameIsKnownInAnyCase()
        {
            var host = new TestHost();
            await host.StartAsync();

            var amc = (await host.VisualAsync("AMC")).IconSet;

            Assert.Same(amc, (await host.VisualAsync("amc")).IconSet);
            Assert.Same(amc, (await host.VisualAsync("Amc")).IconSet);
        }

        [Fact]
        public async Task TypeIdIsMatchedUpperCased()
        {
            // BARRIER and barrier name two types with different families, yet barrier gets
            // BARRIER's set.
            var host = new TestHost().Type("BARRIER").Type("barrier", "Families.Odd");
            await host.StartAsync();

            Assert.Same((await host.VisualAsync("BARRIER")).IconSet, (await host.VisualAsync("barrier")).IconSet);
        }
    }
}
