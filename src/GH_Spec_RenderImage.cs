/*
 * Holds a rendered image as a flat array of 32-bit pixel values together with a 16-bit width and
 * height. Write stores the dimensions as integers and the pixels as a raw byte copy, four bytes
 * per value, and Read reverses this. The packing of a pixel inside each value is left to whatever
 * produced the array.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;

namespace Ultralight
{
    public class GH_Spec_RenderImage : IGH_Goo, GH_IO.GH_ISerializable
    {
        public GH_Spec_RenderImage()
        {
            this.Image = Array.Empty<uint>();
            this.ImageWidth = 0;
            this.ImageHeight = 0;
        }
        /// <summary>
        /// Keeps the pixel array by reference; Duplicate passes it on, so copies share the pixels.
        /// </summary>
        internal GH_Spec_RenderImage(uint[] image, ushort imageWidth, ushort imageHeight)
        {
            this.Image = image;
            this.ImageWidth = imageWidth;
            this.ImageHeight = imageHeight;
        }
        public bool IsValid
        {
            get
            {
                return true;
            }
        }

        public string IsValidWhyNot
        {
            get
            {
                return "";
            }
        }

        public string TypeName
        {
            get
            {
                return "Rendered Image";
            }
        }

        public string TypeDescription
        {
            get
            {
                return "Result of Rendering a Scene.";
            }
        }
        public bool CastFrom(object source)
        {
            return false;
        }
        public bool CastTo<T>(out T target)
        {
            target = default(T);
            return false;
        }
        public IGH_Goo Duplicate()
        {
            return new GH_Spec_RenderImage(Image, ImageWidth, ImageHeight);
        }
        public IGH_GooProxy EmitProxy()
        {
            return null;
        }
        public object ScriptVariable()
        {
            return this;
        }
        public override string ToString()
        {
            return string.Format("RenderImage ({0}x{1})", ImageWidth, ImageHeight);
        }
        /// <summary>
        /// Copies each uint into four bytes in the machine's byte order, e.g. a 2 by 2 image of 4
        /// values becomes 16 bytes; if the copy fails it returns false after the dimensions are
        /// already written.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ImageWidth", Convert.ToInt32(this.ImageWidth));
            writer.SetInt32("ImageHeight", Convert.ToInt32(this.ImageHeight));
            byte[] bytes = new byte[this.Image.Length * 4];
            try
            {
                Buffer.BlockCopy(this.Image, 0, bytes, 0, bytes.Length);
            }
            catch
            {
                return false;
            }
            writer.SetByteArray("Image", bytes);
            return true;
        }
        /// <summary>
        /// Convert.ToUInt16 throws for a width or height below 0 or above 65535, and the catch
        /// turns that into false. The dimensions are assigned before the pixels are checked, so a
        /// later failure leaves them changed.
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            int width = 0;
            if (!reader.TryGetInt32("ImageWidth", ref width))
            {
                return false;
            }
            int height = 0;
            if (!reader.TryGetInt32("ImageHeight", ref height))
            {
                return false;
            }
            try
            {
                this.ImageWidth = Convert.ToUInt16(width);
                this.ImageHeight = Convert.ToUInt16(height);
            }
            catch
            {
                return false;
            }
            if (!reader.ItemExists("Image"))
            {
                return false;
            }
            byte[] bytes = reader.GetByteArray("Image");
            // The length is the byte count divided by 4, rounded down. When the count is not a
            // multiple of 4, the copy asks for more bytes than the array holds and throws; e.g. 10
            // bytes give 2 values, the 10-byte copy into 8 bytes fails, and Read returns false.
            this.Image = new uint[bytes.Length / 4];
            try
            {
                Buffer.BlockCopy(bytes, 0, this.Image, 0, bytes.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }
        internal uint[] Image;
        internal ushort ImageWidth;
        internal ushort ImageHeight;
    }
}
