/*
 * Checks that VisionRoiStore keeps one ROI row per part number and resolution, with a later save
 * at the same resolution replacing the earlier one. Loading a resolution that has no row falls
 * back to the row saved at 0x0, flags it as legacy, and brings none of the sub-ROIs.
 */
using System.Drawing;
using BelreVex.Vision;
using Xunit;

namespace BelreVex.Tests
{
    // ConfigVision: ROI and sub-ROIs saved per part number and resolution in MySQL.
    public class VisionStoreTests
    {
        [Fact]
        public void RoiUpsertsPerResolutionAndFallsBackToLegacyRow()
        {
            // A random eight-character suffix keeps this run's rows apart from rows left by other
            // runs that use the same table.
            string np = "T-ROI-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            VisionRoiStore.SaveRoi(np, new Rectangle(1, 2, 30, 40), 0, 0);
            VisionRoiStore.SaveRoi(np, new Rectangle(5, 6, 70, 80), 640, 480);
            VisionRoiStore.SaveRoi(np, new Rectangle(9, 9, 90, 90), 640, 480);
            VisionRoiStore.SaveSubRoi(np, "clip", new Rectangle(1, 1, 5, 5), 640, 480);

            var exact = VisionRoiStore.Load(np, 640, 480);
            Assert.True(exact.Found);
            Assert.False(exact.IsLegacyFallback);
            Assert.Equal(new Rectangle(9, 9, 90, 90), exact.Roi);
            Assert.Equal(new[] { "clip" }, exact.SubRoiNames);

            // No row exists for 1280x720, so the 0x0 row from the first save comes back; the
            // "clip" sub-ROI belongs to 640x480 and stays out.
            var legacy = VisionRoiStore.Load(np, 1280, 720);
            Assert.True(legacy.Found);
            Assert.True(legacy.IsLegacyFallback);
            Assert.Equal(new Rectangle(1, 2, 30, 40), legacy.Roi);
            Assert.Empty(legacy.SubRois);
            // Cleanup removes both ROI rows and the sub-ROI row so the next run starts empty.
            VisionRoiStore.DeleteRoi(np, 0, 0); VisionRoiStore.DeleteRoi(np, 640, 480); VisionRoiStore.DeleteSubRois(np, 640, 480);
        }
    }
}
