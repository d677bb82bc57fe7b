/*
 * Holds one webcam capture mode (frame size, bit depth and frame rate) with a label, and formats
 * it as text.
 */
using System;
using DirectShowLib;

namespace  pelroVo.Helpers
{

	public class Webcam_Settings
    {

        private Int32 mWidth;
        private Int32 mHeight;
        private Int32 mBitCount;
        private Int32 mFPS;

        public String libelle;

        public Int32 Width { get { return mWidth; } set {  mWidth = value; } }
        public Int32 Height { get { return mHeight; } set { mHeight = value; } }
        public Int32 BitCount { get { return mBitCount; } set { mBitCount = value; } }
        public Int32 FPS { get { return mFPS; } set { mFPS = value; } }

        public String Content {get  { return this.ToString(); }}


        public override String ToString()
        {
            // Width 640, Height 480, FPS 30 gives " 640 x 480   -  30 fps"; BitCount and libelle
            // are left out.
            return Width.ToString().PadLeft(4) + " x " + Height.ToString().PadRight(4)  + "  -  " + mFPS.ToString() + " fps";
        }


    }
    }
