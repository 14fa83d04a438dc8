/*
 * Builds outline polygons for drawing a LibrarySection's cross-section, centred on the origin.
 * Outline chooses a builder by Category and returns one ring per closed boundary: I, tee, channel
 * and angle give one ring, double channels and angles give two side by side, and box and pipe add
 * an inner ring after the outer one. When a needed dimension is missing or not positive the list
 * comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DRADEREX.AddIns.Shared.Sections
{
    // Outline polygons (model mm, x = across, y = up) for a library section.
    public static class SectionShapes
    {
        public static List<PointF[]> Outline(LibrarySection s)
        {
            var rings = new List<PointF[]>();
            if (s == null) return rings;
            double d = s.Depth, b = s.Width;
            // Thicknesses come from TF and TW only, not the TDES fallback of the Tf and Tw
            // properties, so a section with only TDES draws nothing in the cases that need them.
            double tf = s.Get("TF"), tw = s.Get("TW");
            double dis = s.Get("DIS");
            switch (s.Category.ToUpperInvariant())
            {
                case "STEEL_I_SECTION":
                    if (Ok(d, b, tf, tw)) rings.Add(I(d, b, tf, tw));
                    break;
                case "STEEL_CHANNEL":
                    if (Ok(d, b, tf, tw)) rings.Add(Channel(-b / 2, d, b, tf, tw, false));
                    break;
                case "STEEL_DOUBLE_CHANNEL":
                    if (Ok(d, b, tf, tw))
                    {
                        // c is the width of each channel, the overall width less the gap DIS,
                        // halved. Example: b 200 and DIS 10 give c 95, the right channel spanning
                        // x 5 to 100 and the mirrored left one -100 to -5, backs facing the gap;
                        // with no DIS the backs meet at x 0.
                        double c = (b - dis) / 2;
                        rings.Add(Channel(dis / 2, d, c, tf, tw, false));
                        rings.Add(Channel(-dis / 2 - c, d, c, tf, tw, true));
                    }
                    break;
                case "STEEL_TEE":
                    if (Ok(d, b, tf, tw)) rings.Add(Tee(d, b, tf, tw));
                    break;
                case "STEEL_ANGLE":
                    if (Ok(d, b, tf, tw)) rings.Add(Angle(-b / 2, d, b, tf, tw, false));
                    break;
                case "STEEL_DOUBLE_ANGLE":
                    if (Ok(d, b, tf, tw))
                    {
                        double c = (b - dis) / 2;
                        rings.Add(Angle(dis / 2, d, c, tf, tw, false));
                        rings.Add(Angle(-dis / 2 - c, d, c, tf, tw, true));
                    }
                    break;
                case "STEEL_BOX":
                    // The extra checks keep the inner ring at a positive size.
                    if (Ok(d, b, tf, tw) && 2 * tw < b && 2 * tf < d)
                    {
                        rings.Add(Rect(-b / 2, -d / 2, b, d));
                        rings.Add(Rect(-b / 2 + tw, -d / 2 + tf, b - 2 * tw, d - 2 * tf));
                    }
                    break;
                case "STEEL_PIPE":
                    // Wall thickness prefers TDES over TW, and the inner ring is added only while
                    // the wall is thinner than the radius.
                    double od = s.Get("OD"), tdes = s.Get("TDES", "TW");
                    if (od > 0)
                    {
                        rings.Add(Circle(od / 2));
                        if (tdes > 0 && tdes < od / 2)
                            rings.Add(Circle(od / 2 - tdes));
                    }
                    break;
                case "CONCRETE_CIRCLE":
                    if (s.Get("OD") > 0) rings.Add(Circle(s.Get("OD") / 2));
                    break;
                default:
                    // Concrete rectangles and any unrecognised category are drawn as a plain Depth
                    // by Width rectangle.
                    if (d > 0 && b > 0) rings.Add(Rect(-b / 2, -d / 2, b, d));
                    break;
            }
            return rings;
        }

        static bool Ok(params double[] v)
        {
            foreach (var x in v) if (x <= 0) return false;
            return true;
        }
        /// <summary>
        /// Coordinates are narrowed to float for System.Drawing.
        /// </summary>
        static PointF P(double x, double y) => new PointF((float)x, (float)y);

        static PointF[] Rect(double x, double y, double w, double h) =>
            new[] { P(x, y), P(x + w, y), P(x + w, y + h), P(x, y + h) };

        // centred I
        static PointF[] I(double d, double b, double tf, double tw)
        {
            double y2 = d / 2, x2 = b / 2, xw = tw / 2;
            return new[]
            {
                P(-x2, -y2), P(x2, -y2), P(x2, -y2 + tf), P(xw, -y2 + tf),
                P(xw, y2 - tf), P(x2, y2 - tf), P(x2, y2), P(-x2, y2),
                P(-x2, y2 - tf), P(-xw, y2 - tf), P(-xw, -y2 + tf), P(-x2, -y2 + tf)
            };
        }

        // T with the stem tip at the bottom
        static PointF[] Tee(double d, double b, double tf, double tw)
        {
            double y2 = d / 2, x2 = b / 2, xw = tw / 2;
            return new[]
            {
                P(-x2, y2), P(x2, y2), P(x2, y2 - tf), P(xw, y2 - tf),
                P(xw, -y2), P(-xw, -y2), P(-xw, y2 - tf), P(-x2, y2 - tf)
            };
        }

        // channel back at x0 (+). mirror => back on the right (inner opening left)
        static PointF[] Channel(double x0, double d, double w, double tf, double tw, bool mirror)
        {
            double y2 = d / 2;
            return Place(new[]
            {
                P(0, -y2), P(w, -y2), P(w, -y2 + tf), P(tw, -y2 + tf),
                P(tw, y2 - tf), P(w, y2 - tf), P(w, y2), P(0, y2)
            }, x0, w, mirror);
        }

        /// <summary>
        /// The leg along the bottom is tf thick and the upright leg at the back is tw thick.
        /// </summary>
        static PointF[] Angle(double x0, double d, double w, double tf, double tw, bool mirror)
        {
            double y2 = d / 2;
            return Place(new[]
            {
                P(0, -y2), P(w, -y2), P(w, -y2 + tf), P(tw, -y2 + tf),
                P(tw, y2), P(0, y2)
            }, x0, w, mirror);
        }

        /// <summary>
        /// Shifts a shape drawn from x 0 to w by x0; with mirror each x becomes w - x first, so the
        /// back moves from x0 to x0 + w and the flanges point left.
        /// </summary>
        static PointF[] Place(PointF[] pts, double x0, double w, bool mirror)
        {
            var r = new PointF[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                double x = mirror ? w - pts[i].X : pts[i].X;
                r[i] = P(x0 + x, pts[i].Y);
            }
            return r;
        }

        static PointF[] Circle(double r)
        {
            // 48 points, one every 7.5 degrees, starting on the +x axis.
            var pts = new PointF[48];
            for (int i = 0; i < pts.Length; i++)
            {
                double a = 2 * Math.PI * i / pts.Length;
                pts[i] = P(r * Math.Cos(a), r * Math.Sin(a));
            }
            return pts;
        }
    }
}
