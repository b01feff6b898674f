/*
 * Supplies the splash screen's fixed palette, small GDI+ drawing helpers, and the brand block
 * built from them. Callers should run Configure on a Graphics before drawing, so antialiasing and
 * text hinting match across calls. Text and Width both get fonts from Font, which uses a system
 * face for plain text and hands display text to SplashCharacterArt. Each helper creates and
 * disposes its own font, pen, brush or format per call, so the read-only colours are the only
 * shared state. Brand first paints a background-coloured backing under each line of text with
 * GlyphSupport, then draws the text at the same position and tracking.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using Bribetro.LostArkManager;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.LostArkManager.Startup
{
    internal static class SplashDrawing
    {
        internal static readonly Color Background = Color.FromArgb(33,30,39);
        internal static readonly Color Raised = Color.FromArgb(28,36,50);
        internal static readonly Color TextColor = Color.FromArgb(243,233,223);
        internal static readonly Color Secondary = Color.FromArgb(199,187,200);
        internal static readonly Color Muted = Color.FromArgb(146,154,171);
        internal static readonly Color Accent = Color.FromArgb(210,191,176);
        internal static readonly Color AccentHover = Color.FromArgb(214,200,175);
        internal static readonly Color AccentPressed = Color.FromArgb(174,159,133);
        internal static readonly Color Divider = Color.FromArgb(49,59,75);
        internal static readonly Color Stroke = Color.FromArgb(66,77,96);
        internal static readonly Color Rail = Color.FromArgb(56,67,87);
        internal static readonly Color Progress = Color.FromArgb(194,188,208);
        internal static readonly Color FocusColor = Color.FromArgb(186,197,218);
        internal static readonly Color Error = Color.FromArgb(223,165,174);
        internal static readonly Color Hover = Color.FromArgb(40,51,69);
        internal static readonly Color Pressed = Color.FromArgb(41,47,64);
        internal static readonly Color Ink = Color.FromArgb(24,32,44);

        /// <summary>
        /// Sizes use GraphicsUnit.Pixel, so px does not change with the Graphics DPI. When display
        /// is false, mono picks Consolas over Microsoft YaHei UI; when display is true, mono is
        /// ignored. The caller owns the returned font and must dispose it, as Text and Width do
        /// with using.
        /// </summary>
        internal static Font Font(float px,bool display,bool mono)
        {
            if(!display)return new Font(mono?"Consolas":"Microsoft YaHei UI",px,FontStyle.Regular,GraphicsUnit.Pixel);
            return SplashCharacterArt.Display(px);
        }
        internal static void Configure(Graphics g)
        {
            g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode=PixelOffsetMode.HighQuality;g.CompositingQuality=CompositingQuality.HighQuality;
            g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
        }
        internal static void Box(Graphics g,RectangleF r,Color fill){using(var b=new SolidBrush(fill))g.FillRectangle(b,r);}
        internal static void Line(Graphics g,float x1,float y1,float x2,float y2,Color color,float width){using(var p=new Pen(color,width))g.DrawLine(p,x1,y1,x2,y2);}
        /// <summary>
        /// Measures with GenericTypographic, so no padding is added. It always uses the plain face,
        /// so its result matches Text only when display is false. The 9999 width is a layout limit
        /// wide enough that a measured string does not wrap.
        /// </summary>
        internal static float Width(Graphics g,string text,float px,bool mono)
        {using(var f=Font(px,false,mono))return g.MeasureString(text,f,9999,StringFormat.GenericTypographic).Width;}

        internal static void Text(Graphics g,string text,float x,float y,float px,Color color,bool display,bool mono,float tracking)
        {
            // Cloning the typographic format lets NoWrap be added to a private copy rather than to
            // the format GenericTypographic returns.
            using(var f=Font(px,display,mono))using(var format=(StringFormat)StringFormat.GenericTypographic.Clone())using(var brush=new SolidBrush(color))
            {
                format.FormatFlags|=StringFormatFlags.NoWrap;
                // With zero tracking the whole string is drawn in one call, which keeps the font's
                // own spacing. Otherwise each character is drawn on its own and x advances by its
                // measured width plus tracking. For example, tracking 2.1 at 11 px adds 2.1 px
                // after every glyph, the last one included.
                if(tracking==0){g.DrawString(text,f,brush,x,y,format);return;}
                foreach(char ch in text){string glyph=ch.ToString();g.DrawString(glyph,f,brush,x,y,format);x+=g.MeasureString(glyph,f,new SizeF(9999,100),format).Width+tracking;}
            }
        }

        /// <summary>
        /// Builds an outline path with the same per-character layout as Text, then paints it three
        /// times in Background at rising opacity: a faint halo 0.6 wider than width, a stroke of
        /// width, then a near-opaque fill. Text drawn afterwards with identical position, size,
        /// face and tracking lands on this backing; any difference in those arguments shifts the
        /// backing away from the glyphs.
        /// </summary>
        internal static void GlyphSupport(Graphics g,string text,float x,float y,float px,bool display,bool mono,float tracking,float width)
        {
            using(var f=Font(px,display,mono))using(var format=(StringFormat)StringFormat.GenericTypographic.Clone())using(var path=new GraphicsPath())
            {
                format.FormatFlags|=StringFormatFlags.NoWrap;
                foreach(char ch in text){string glyph=ch.ToString();path.AddString(glyph,f.FontFamily,(int)f.Style,px,new PointF(x,y),format);x+=g.MeasureString(glyph,f,new SizeF(9999,100),format).Width+tracking;}
                using(var halo=new Pen(Color.FromArgb(100,Background),width+0.6f)){halo.LineJoin=LineJoin.Round;g.DrawPath(halo,path);}
                using(var support=new Pen(Color.FromArgb(212,Background),width)){support.LineJoin=LineJoin.Round;g.DrawPath(support,path);}
                using(var brush=new SolidBrush(Color.FromArgb(225,Background)))g.FillPath(brush,path);
            }
        }

        /// <summary>
        /// Draws at fixed layout coordinates offset by dx and dy. Each GlyphSupport call repeats
        /// the arguments of its matching Text call, so the two must be changed together. The mark
        /// centred at (68, 396) is two 1-px crossing strokes plus two 0.75-px diagonals reaching
        /// 4.4 px out. A short rule from x 92 to 127 follows it on the same y.
        /// </summary>
        internal static void Brand(Graphics g,float dx,float dy)
        {
            GlyphSupport(g,"BRIBETRO",61+dx,420+dy,40,true,false,0.25f,1.25f);
            GlyphSupport(g,"LOST ARK MANAGER",65+dx,475+dy,11,false,true,2.1f,1.4f);
            // The text is drawn only after both backings, so neither backing covers it.
            Text(g,"BRIBETRO",61+dx,420+dy,40,TextColor,true,false,0.25f);Text(g,"LOST ARK MANAGER",65+dx,475+dy,11,Secondary,false,true,2.1f);
            float x=68+dx,y=396+dy;Line(g,x-8,y,x+8,y,Accent,1);Line(g,x,y-8,x,y+8,Accent,1);Line(g,x-4.4f,y-4.4f,x+4.4f,y+4.4f,Accent,.75f);Line(g,x-4.4f,y+4.4f,x+4.4f,y-4.4f,Accent,.75f);
            Line(g,92+dx,y,127+dx,y,Color.FromArgb(155,Secondary),1);
        }
    }
}
