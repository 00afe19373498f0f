/*
 * Shows a render image on the Grasshopper canvas, inside the component's own box. SolveInstance
 * unpacks the image's packed pixels into a System.Drawing bitmap held in _preview. The nested
 * attributes class enlarges the component bounds to fit that bitmap during Layout and paints it
 * during Render. CollectData disposes and clears the bitmap when the input holds no data, so the
 * drawing code sees null and shows only the plain component.
 */
using System;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Ultralight
{
    public class GH_Spec_RenderImagePreview : GH_Component
    {
        /// <summary>
        /// Shared between the solver and the attributes class. Each new image disposes the previous
        /// bitmap before replacing it, and null means there is nothing to draw.
        /// </summary>
        private System.Drawing.Bitmap? _preview;

        private const int IN_PARAM_CAMERA_IMAGE = 0;

        public GH_Spec_RenderImagePreview()
            : base("Preview Rendered Image", "PreviewRender", "Preview a Rendered Image.", Config.Company + " " + Config.Title, "Render")
        {
            Message = Config.VersionHint
                + "\n" + Config.UltralightForSpecialistsHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_RenderImagePreview;

        public override Guid ComponentGuid => new Guid("0d8785df-7c5f-4f96-a319-685f7b862dcc");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH_Spec_RenderImageParameter(), "Rendered Image", "Img", "A Rendered Image.", GH_ParamAccess.item);
        }

        /// <summary>
        /// No outputs; the component exists only to display.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        /// <summary>
        /// Replaces the default attributes with ones that size and paint the preview.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new Attributes_Custom(this);
        }

        public override void CollectData()
        {
            // Clears the preview when the input is cleared
            if (Params.Input[IN_PARAM_CAMERA_IMAGE].VolatileData.IsEmpty)
            {
                base.CollectData();
                _preview?.Dispose();
                _preview = null;
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var data = Params.Input[IN_PARAM_CAMERA_IMAGE].VolatileData;
            // With item access only the first image is shown, so more than one path or item only
            // raises a warning.
            if (data.PathCount > 1 || data.DataCount > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Multiple Rendered Images provided, but only one of them will be displayed.");
            }

            GH_Spec_RenderImage? cameraImage = null;
            if (!DA.GetData(IN_PARAM_CAMERA_IMAGE, ref cameraImage))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Rendered Image.");
                return;
            }
            // A null image returns without touching _preview, so the previous bitmap stays on
            // screen.
            if (cameraImage is null)
            {
                return;
            }

            _preview?.Dispose();
            _preview = new System.Drawing.Bitmap(cameraImage.ImageWidth, cameraImage.ImageHeight);
            for (int y = 0; y < cameraImage.ImageHeight; y++)
            {
                for (int x = 0; x < cameraImage.ImageWidth; x++)
                {
                    // Row-major index; for example, in a 400-wide image, pixel x=3, y=2 is element
                    // 803.
                    uint p = cameraImage.Image[cameraImage.ImageWidth * y + x];
                    // Red is the lowest byte, then green and blue, with alpha in the highest byte;
                    // Color.FromArgb takes alpha first, so the channels are reordered here. For
                    // example, 0xFF0000FF gives opaque red.
                    byte r = (byte)(p & 0xFF);
                    byte g = (byte)((p >> 8) & 0xFF);
                    byte b = (byte)((p >> 16) & 0xFF);
                    byte a = (byte)((p >> 24) & 0xFF);
                    System.Drawing.Color color = Color.FromArgb(a, r, g, b);
                    _preview.SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Reads the owner's private _preview, which is reachable because this class is nested in
        /// the owner.
        /// </summary>
        public class Attributes_Custom : GH_ComponentAttributes
        {
            public Attributes_Custom(GH_Component owner)
                : base(owner)
            {

            }

            private const int Padding = 2;
            protected override void Layout()
            {
                base.Layout();
                if (Owner is not GH_Spec_RenderImagePreview cameraImage)
                {
                    return;
                }
                if (cameraImage._preview is null)
                {
                    return;
                }

                System.Drawing.Rectangle bounds = GH_Convert.ToRectangle(Bounds);
                // Each side becomes the larger of the base size and the bitmap size, plus 2 pixels
                // of padding on both edges; for example, a 150-pixel-wide component and a
                // 400-pixel image give 404.
                bounds.Width = Math.Max(bounds.Width, cameraImage._preview.Width) + Padding * 2;
                bounds.Height = Math.Max(bounds.Height, cameraImage._preview.Height) + Padding * 2;
                Bounds = bounds;
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                // The base component is drawn first, so the image is painted over its face.
                base.Render(canvas, graphics, channel);
                if (Owner is not GH_Spec_RenderImagePreview cameraImage)
                {
                    return;
                }
                if (cameraImage._preview is null)
                {
                    return;
                }

                // Drawn only in the Objects channel so it is painted once per redraw; it is offset
                // by Padding from the bounds' top-left corner.
                if (channel == GH_CanvasChannel.Objects && cameraImage._preview is not null)
                {
                    graphics.DrawImage(
                        cameraImage._preview,
                        Bounds.X + Padding, Bounds.Y + Padding,
                        cameraImage._preview.Width, cameraImage._preview.Height);
                }
            }
        }
    }
}
