/*
 * Shows one PDF page at a time inside a Windows Forms control: it opens a document read-only
 * through PDF_Helper, renders the current page into an off-screen bitmap at 432 DPI, and on Paint
 * copies the visible part of that bitmap onto the control, scaled by the zoom percentage.
 * Load_Page, Refresh_Preview and Paint form a chain: Load_Page rebuilds mImage, Refresh_Preview
 * derives the preview size and scroll bar ranges from it, and Paint turns scroll positions back
 * into bitmap pixels. Clicks, the mouse wheel and arrow keys drive page changes, zoom and
 * scrolling.
 */
using pelroVo.Basics;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace pelroVo.WindowsForms
{
    public partial class PDF_Drawer : UserControl
    {
        /// <summary>
        /// Signature of OnNextPage_Handler; receives the new 1-based page number.
        /// </summary>
        public delegate void OnNextPage(int pPage_Index);

        public delegate void OnClose();

        private string mFilename;

        private Bitmap mImage;
        /// <summary>
        /// Raised by both Move_Next_Page and Move_Previous_Page after the new page is rendered, not
        /// when Open_File shows page 1.
        /// </summary>
        public event OnNextPage OnNextPage_Handler;
        /// <summary>
        /// Raised only by Close_File, and only when a document was open.
        /// </summary>
        public event OnClose OnClose_Handler;

        private bool Is_In_Design_Mode()
        {
            // Treats the control as being in design mode when the hosting process is named devenv;
            // in that case no library is loaded and Paint draws nothing.
            return Process.GetCurrentProcess().ProcessName == "devenv";
        }

        /// <summary>
        /// Outside design mode, loads the native library matching the process bitness and unlocks
        /// it, throwing if the unlock call returns 0, so a failed unlock prevents the control from
        /// being created.
        /// </summary>
        public PDF_Drawer()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();

            // Dans le constructeur de votre formulaire, après appel à InitializeComponent()
            if (!Is_In_Design_Mode())
            {
                // Initialisation de la librairie pdf
                if (Environment.Is64BitProcess)
                    mPDF = new PDF_Helper("DebenuPDFLibrary64DLL1611.dll");
                else
                    mPDF = new PDF_Helper("DebenuPDFLibraryDLL1611.dll");
                if (mPDF.UnlockKey("YOUR_PDF_LIBRARY_UNLOCK_KEY") == 0)
                    throw new Exception("La librairie PDF n'est pas opérationnelle");

                // Add any initialization after the InitializeComponent() call.
                MouseWheel += OnMouseWheel;
                // The Disposed handler is what closes the file and releases the native library
                // during normal disposal.
                Disposed += PDF_Drawer_Disposed;
            }
        }

        /// <summary>
        /// Closes the open document without resetting mFile_Handle or raising OnClose, then drops
        /// the bitmap and the library.
        /// </summary>
        private void PDF_Drawer_Disposed(object sender, EventArgs e)
        {
            if (mFile_Handle != 0)
                mPDF.DACloseFile(mFile_Handle);
            mImage?.Dispose();
            mImage = null;
            mPDF?.ReleaseLibrary();
            mPDF = null;
        }

        /// <summary>
        /// Ctrl+wheel zooms by one step in the wheel direction; otherwise the wheel scrolls
        /// vertically, or horizontally when only the horizontal bar is shown.
        /// </summary>
        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            if (ModifierKeys.HasFlag(Keys.Control))
            {
                IncreaseZoom(e.Delta >= 0);
            }
            else if (vScrollBar1.Visible)
            {
                if (e.Delta > 0 && vScrollBar1.Value > 0)
                {
                    // The offset is SmallChange times the raw Delta, so one notch with Delta 120
                    // and SmallChange 1 moves 120 preview pixels, clamped to Minimum.
                    vScrollBar1.Value = Math.Max(vScrollBar1.Value - vScrollBar1.SmallChange * e.Delta, vScrollBar1.Minimum);
                }
                else if (e.Delta < 0 && vScrollBar1.Value < vScrollBar1.Maximum)
                {
                    // A negative Delta makes the subtraction move the value forward, clamped to
                    // Maximum.
                    vScrollBar1.Value = Math.Min(vScrollBar1.Value - vScrollBar1.SmallChange * e.Delta, vScrollBar1.Maximum);
                }
            }
            else if (hScrollBar1.Visible)
            {
                if (e.Delta > 0 && hScrollBar1.Value > 0)
                {
                    hScrollBar1.Value = Math.Max(hScrollBar1.Value - hScrollBar1.SmallChange * e.Delta, hScrollBar1.Minimum);
                }
                else if (e.Delta < 0 && hScrollBar1.Value < hScrollBar1.Maximum)
                {
                    hScrollBar1.Value = Math.Min(hScrollBar1.Value - hScrollBar1.SmallChange * e.Delta, hScrollBar1.Maximum);
                }
            }
        }

        /// <summary>
        /// Finalizer fallback: closes any still-open document (raising OnClose), then frees the
        /// bitmap and the library if they remain.
        /// </summary>
        ~PDF_Drawer()
        {
            Close_File();
            mImage?.Dispose();
            mPDF?.ReleaseLibrary();
        }

        /// <summary>
        /// Any previously open handle is closed first without raising OnClose. On failure it
        /// returns false with mFile_Handle at 0 and leaves mFilename and mPage_Count unchanged; on
        /// success it renders page 1.
        /// </summary>
        public bool Open_File(string pFilename)
        {
            if (mFile_Handle != 0)
                mPDF.DACloseFile(mFile_Handle);
            mFile_Handle = mPDF.DAOpenFileReadOnly(pFilename, "");
            if (mFile_Handle == 0)
                return false;
            mFilename = pFilename;
            mPage_Count = mPDF.DAGetPageCount(mFile_Handle);
            mCurrent_Page_Number = 1;
            Load_Page(mCurrent_Page_Number);

            return true;
        }

        /// <summary>
        /// Resets all document state so that the navigation methods see zero pages.
        /// </summary>
        private void Close_File()
        {
            if (mFile_Handle != 0)
            {
                mPDF.DACloseFile(mFile_Handle);
                mFile_Handle = 0;
                mFilename = "";
                mPage_Count = 0;
                mCurrent_Page_Number = 0;
                OnClose_Handler?.Invoke();
            }
        }

        /// <summary>
        /// Returns false at the last page or without a library, leaving the page and view
        /// untouched.
        /// </summary>
        public bool Move_Next_Page()
        {
            if (mPDF == null) return false;
            if (!(mCurrent_Page_Number < mPage_Count)) return false;

            mCurrent_Page_Number += 1;
            Load_Page(mCurrent_Page_Number);
            OnNextPage_Handler?.Invoke(mCurrent_Page_Number);

            return true;
        }

        public bool Move_Previous_Page()
        {
            if (mPDF == null) return false;

            // Pages are 1-based, so page 1 is the lower bound.
            if (!(mCurrent_Page_Number > 1)) return false;
            mCurrent_Page_Number -= 1;
            Load_Page(mCurrent_Page_Number);
            OnNextPage_Handler?.Invoke(mCurrent_Page_Number);

            return true;
        }

        /// <summary>
        /// Renders the page at 432 DPI; 432/72 is exactly 6, so a 612-point-wide page becomes a
        /// 3672-pixel-wide bitmap. The previous bitmap is disposed before being replaced.
        /// </summary>
        private void Load_Page(int pPage_Number)
        {
            if (mPDF == null) return;
            var vPage_ID = mPDF.DAFindPage(mFile_Handle, pPage_Number);
            mPDF.DASetPageMode(mFile_Handle, 3);
            var vWidth = mPDF.DAGetPageWidth(mFile_Handle, vPage_ID);
            var vHeight = mPDF.DAGetPageHeight(mFile_Handle, vPage_ID);
            var vDPI = 96 + 336;
            //96*3.5 = 336
            if (mImage != null) { mImage.Dispose(); }
            mImage = new Bitmap(Convert.ToInt32(vWidth * (vDPI / 72)), Convert.ToInt32(vHeight * (vDPI / 72)), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            mImage.SetResolution(vDPI, vDPI);
            // The library draws through a device context, so the HDC must be released before the
            // Graphics is disposed or the bitmap is used.
            using (Graphics vGraphics = Graphics.FromImage(mImage))
            {
                // Obtention du handle du graphisme
                var vhDC = vGraphics.GetHdc();
                // Copie de la page PDF dans ce graphisme
                mPDF.DARenderPageToDC(mFile_Handle, vPage_ID, vDPI, vhDC);
                // Libération du graphisme 
                vGraphics.ReleaseHdc(vhDC);
            }

            // Recomputes zoom and scroll bars for the new bitmap and repaints.
            Refresh_Preview();
        }

        private void Refresh_Preview()
        {
            if (mImage == null) return;

            // Preview size is the bitmap scaled by mZoom percent; it is computed again below once
            // an automatic fit may have changed mZoom.
            mPreview_Width = (int)(mImage.Width * (mZoom / 100.0));
            mPreview_Height = (int)(mImage.Height * (mZoom / 100.0));

            // Auto-fit picks the largest whole percentage, at most 100, that fits both dimensions.
            // Example: a 3672x4752 bitmap in an 800x450 control gives W_Zoom 21 and H_Zoom 9, so
            // mZoom 9 and a 330x427 preview. This fit can go below the 10 floor that IncreaseZoom
            // applies.
            if (bDefault_Zoom)
            {
                var H_Zoom = 100;
                var W_Zoom = 100;
                if (mImage.Height > Height)
                    H_Zoom = (int)(Height * 1.0 / mImage.Height * 100);
                if (mImage.Width > Width)
                    W_Zoom = (int)(Width * 1.0 / mImage.Width * 100);
                mZoom = Math.Min(W_Zoom, H_Zoom);
            }

            mPreview_Width = (int)(mImage.Width * (mZoom / 100.0));
            mPreview_Height = (int)(mImage.Height * (mZoom / 100.0));
            hScrollBar1.Minimum = 0;
            hScrollBar1.Maximum = mPreview_Width;
            //Visible = True s'il y a besoin de sroller horizontalement
            hScrollBar1.Visible = (mPreview_Width) > (Width - (mPreview_Height > Height ? vScrollBar1.Width : 0));
            hScrollBar1.LargeChange = Width;
            vScrollBar1.Minimum = 0;
            vScrollBar1.Maximum = mPreview_Height;
            //Visible = True s'il y a besoin de sroller verticalement            
            vScrollBar1.Visible = (mPreview_Height) > (Height - (mPreview_Width > Width ? hScrollBar1.Height : 0));
            vScrollBar1.LargeChange = Height;

            // Hidden bars are reset so Paint does not offset the crop by a stale scroll position.
            if (!hScrollBar1.Visible) hScrollBar1.Value = 0;
            if (!vScrollBar1.Visible) vScrollBar1.Value = 0;

            Invalidate();
        }

        private void PDF_Drawer_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                Move_Next_Page();
        }

        /// <summary>
        /// Scales an image uniformly to fit inside width by height, keeping its aspect ratio; for
        /// example 400x200 into 100x100 uses the smaller scale 0.25 and gives 100x50. The caller
        /// owns the returned bitmap.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            //copié depuis le Web
            float finalScale = 0;
#pragma warning disable IDE0059 // Valeur affectée à un symbole n'est jamais utilisée
            float scaleX;
            float scaleY;
#pragma warning restore IDE0059 // Valeur affectée à un symbole n'est jamais utilisée

            scaleX = width / (float)image.Width;
            scaleY = height / (float)image.Height;

            // Scaling factor for both directions - used if the if-statement below is false
            finalScale = scaleX;

            // If scaleX (calcualted width) is too small to span the image width, the original
            // width is too tall to scale to the new rectangle. Use finalScale for the maximum scaling pssible.
            if (scaleY < scaleX)
            {
                finalScale = scaleY;
            }


            var finalWidth = (int)(image.Width * finalScale);
            var finalHeigth = (int)(image.Height * finalScale);
            var scaledImageRec = new Rectangle(0, 0, finalWidth, finalHeigth);
            var newImage = new Bitmap(finalWidth, finalHeigth);
            newImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (var gfx = Graphics.FromImage(newImage))
            {
                gfx.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                gfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Mirrored tiling stops the bicubic filter from sampling outside the source,
                    // which would otherwise leave a faint border on the edges.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    gfx.DrawImage(image, scaledImageRec, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return newImage;
        }

        /// <summary>
        /// Steps the zoom by 10 percentage points, clamped to 10 to 800, and turns off auto-fit so
        /// later resizes keep the chosen zoom.
        /// </summary>
        public void IncreaseZoom(bool pIncrease)
        {
            bDefault_Zoom = false;
            if (pIncrease) mZoom += 10;
            else mZoom -= 10;
            if (mZoom < 10) mZoom = 10;
            else if (mZoom > 800) mZoom = 800;
            Refresh_Preview();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The keys are consumed even when the page cannot change, so they never reach other
            // controls or the scroll bars.
            if (keyData == Keys.Right || keyData == Keys.Space || keyData == Keys.Return || keyData == Keys.Up)
            {
                Move_Next_Page();
                return true;
            }

            if (keyData == Keys.Left || keyData == Keys.Down)
            {
                Move_Previous_Page();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Maps the visible preview window back to bitmap pixels. Example: a 3200-pixel bitmap
        /// previewed at 1600 with horizontal scroll 400 in an 800-wide control gives source X 800
        /// and source width 1600, drawn into target X 0, width 800.
        /// </summary>
        private void PDF_Drawer_Paint(object sender, PaintEventArgs e)
        {
            if (Is_In_Design_Mode() || mImage == null) return;
            var vCanvas_Width = Width;
            var vCanvas_Height = Height;
            //Calcul du rectangle de la source
            Rectangle vSource_Rect;
            vSource_Rect = new Rectangle();
            //Calcul de la position initiale de la découpe en X
            vSource_Rect.X = (int)((hScrollBar1.Value / (1.0 * mPreview_Width)) * mImage.Width);
            //Pour voir le bord extreme de droite
            if ((hScrollBar1.Value > 0) && ((hScrollBar1.Value + vCanvas_Width) > mPreview_Width))
                vSource_Rect.X = mImage.Width - (int)(mImage.Width * ((vCanvas_Width * 1d) / mPreview_Width));
            //Calcul de la largeur de la découpe
            vSource_Rect.Width = mImage.Width;
            //Calcul de la largeur de la découpe
            if (vCanvas_Width < mPreview_Width)
                vSource_Rect.Width = (int)((vCanvas_Width * 1d / mPreview_Width) * mImage.Width);

            //Calcul de la position initiale de la découpe en Y
            vSource_Rect.Y = (int)(mImage.Height * (vScrollBar1.Value * 1.0 / mPreview_Height));
            //Pour voir le bord extreme du bas
            if ((vScrollBar1.Value > 0) && ((vScrollBar1.Value + vCanvas_Height) > mPreview_Height))
                vSource_Rect.Y = mImage.Height - (int)(mImage.Height * (vCanvas_Height * 1d / mPreview_Height));
            //Calcul de la hauteur de la découpe
            vSource_Rect.Height = mImage.Height;
            //Calcul de la hauteur de la découpe
            if (vCanvas_Height < mPreview_Height)
                vSource_Rect.Height = (int)((mImage.Height) * (vCanvas_Height * 1d / mPreview_Height));
            //Calcul du rectangle cible
            Rectangle vTarget_Rect;
            vTarget_Rect = new Rectangle();
            //Calcul de la position initiale de la cible en X
            vTarget_Rect.X = mPreview_Width > vCanvas_Width ? 0 : (vCanvas_Width - mPreview_Width) / 2;
            //Calcul de la largeur de la cible
            vTarget_Rect.Width = mPreview_Width > vCanvas_Width ? vCanvas_Width : mPreview_Width;
            //Calcul de la position initiale de la cible en Y
            vTarget_Rect.Y = mPreview_Height > vCanvas_Height ? 0 : (vCanvas_Height - mPreview_Height) / 2;
            //Calcul de la hauteur de la cible
            vTarget_Rect.Height = mPreview_Height > vCanvas_Height ? vCanvas_Height : mPreview_Height;

            e.Graphics.DrawImage(mImage, vTarget_Rect, vSource_Rect, GraphicsUnit.Pixel);
        }

        private void PDF_Drawer_Resize(object sender, EventArgs e)
        {
            // Resizing refits the page only while auto-fit is active; otherwise it just updates
            // the scroll bars.
            Refresh_Preview();
        }

        /// <summary>
        /// Scroll values are read in Paint, so repainting is all a scroll needs.
        /// </summary>
        private void vScrollBar1_ValueChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        private void hScrollBar1_ValueChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        private PDF_Helper mPDF = null;
        /// <summary>
        /// Document handle from the library; 0 means no document is open.
        /// </summary>
        private int mFile_Handle = 0;
        private int mCurrent_Page_Number = 0;
        private int mPage_Count = 0;
        /// <summary>
        /// Zoom as a percentage of the rendered bitmap size.
        /// </summary>
        private int mZoom = 100;
        //Cette variable est utile pour calcule a taille pour metter la page a l'écran au redimentionnement de la form
        private bool bDefault_Zoom = true;
        /// <summary>
        /// Size of the page at the current zoom, in control pixels; the scroll bar ranges use the
        /// same units.
        /// </summary>
        private int mPreview_Width = 0;
        private int mPreview_Height = 0;
    }
}
