/*
 * Stores an interval of two System.Drawing colours as a value tuple on top of Grasshopper's GH_Goo
 * base, saving the ends under the From and To keys. A single GH_Colour can be cast in, which gives
 * an interval whose two ends are that colour.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Drawing;

namespace Ultralight
{
    /// <summary>
    /// Marked for .NET serialization as well as the archive Read and Write below.
    /// </summary>
    [Serializable]
    public class GH_Spec_ColorInterval : GH_Goo<ValueTuple<Color, Color>>   {
        public GH_Spec_ColorInterval()
        {
        }
        public GH_Spec_ColorInterval(Color from, Color to)
        {
            this.Value = new ValueTuple<Color, Color>(from, to);
        }
        /// <summary>
        /// A memberwise clone is enough because the tuple holds two Color values, so the clone's
        /// Value is its own copy.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            return (IGH_Goo)this.MemberwiseClone();
        }
        public override IGH_GooProxy EmitProxy()
        {
            return null;
        }
        public override object ScriptVariable()
        {
            return this;
        }
        /// <summary>
        /// Reads both colours before assigning, so a missing To entry returns false and leaves the
        /// current interval unchanged.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            Color from = default(Color);
            if (!reader.TryGetDrawingColor("From", ref from))
            {
                return false;
            }
            Color to = default(Color);
            if (!reader.TryGetDrawingColor("To", ref to))
            {
                return false;
            }
            this.Value = new ValueTuple<Color, Color>(from, to);
            return true;
        }
        public override bool Write(GH_IWriter writer)
        {
            writer.SetDrawingColor("From", this.Value.Item1);
            writer.SetDrawingColor("To", this.Value.Item2);
            return true;
        }
        public override bool IsValid
        {
            get
            {
                return true;
            }
        }
        public override string IsValidWhyNot 
        { 
            get {
                return "Always valid";
            }
        }
        public override string TypeName 
        { 
            get {
                return "Colour Interval";
            }
        }
        public override string TypeDescription 
        {
            get {
                return "Interval of two colours";
            }
        }
        /// <summary>
        /// Any other source, including null, is refused; e.g. a red GH_Colour gives the interval
        /// from red to red.
        /// </summary>
        public override bool CastFrom(object source)
        {
            GH_Colour colour = source as GH_Colour;
            if (colour != null)
            {
                this.Value = new ValueTuple<Color, Color>(colour.Value, colour.Value);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Uses its own out-parameter signature and refuses every target type.
        /// </summary>
        public bool CastTo<T>(out T target)
        {
            target = default(T);
            return false;
        }
        public bool Hidden { get; set; }
        public bool IsPreviewCapable
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Formats each end with Color's own ToString.
        /// </summary>
        public override string ToString()
        {
            return string.Format("From {0} to {1}", this.Value.Item1, this.Value.Item2);
        }
    }
}
