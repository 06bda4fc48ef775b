// Stand-in for the bitmap store server Ixvera.IFace.Bmmi. The store is the folder named by the
// setting BMM_STORE, and its RIP unit id is the setting BMM_RIP_UNIT_ID. A stored bitmap is one
// file <bitmapId>.bitmap: a first text line
// "<Type> <PixelWidth> <PixelHeight> <ResolutionX> <ResolutionY> <ExternalId>", then the data.
using System;
using System.IO;
using System.Text;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Bmmi
{
    public enum BitmapType
    {
        Gray,
        Cmyk,
        GrayRle,
        GrayGroup4,
        CmykRle,
        CmykJpeg,
        CmykLzw,
        Bitmap
    }

    public enum OpenMode
    {
        ReadOnly
    }

    public class BitmapInfo
    {
        public int BitmapId { get; set; }
        public int ExternalId { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public BitmapType Type { get; set; }
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public int SizeCompressed { get; set; }
    }

    public class FileInfo
    {
        public string FileName { get; set; }
        public int BitmapOffset { get; set; }
        public int BitmapSize { get; set; }
    }

    public interface IBitmap
    {
        BitmapInfo GetInfo();
        FileInfo OpenFile(OpenMode mode);
        void Close();
    }

    public interface IBmm
    {
        string GetRipUnitId();
        IBitmap Attach(int bitmapId, string ripUnitId);
    }

    public static class BmmConnector
    {
        public static IBmm Connect()
        {
            return new Store(Environment.GetEnvironmentVariable("BMM_STORE"), Environment.GetEnvironmentVariable("BMM_RIP_UNIT_ID"));
        }

        private class Store : IBmm
        {
            private readonly string mFolder;
            private readonly string mRipUnitId;

            public Store(string folder, string ripUnitId)
            {
                mFolder = folder;
                mRipUnitId = ripUnitId;
            }

            public string GetRipUnitId()
            {
                return mRipUnitId;
            }

            public IBitmap Attach(int bitmapId, string ripUnitId)
            {
                string fileName = Path.GetFullPath(Path.Combine(mFolder, bitmapId + ".bitmap"));
                if (ripUnitId != mRipUnitId || !File.Exists(fileName))
                {
                    return null;
                }
                return new StoredBitmap(bitmapId, fileName);
            }
        }

        private class StoredBitmap : IBitmap
        {
            private readonly BitmapInfo mInfo;
            private readonly FileInfo mFileInfo;

            public StoredBitmap(int bitmapId, string fileName)
            {
                StringBuilder headerLine = new StringBuilder();
                using (FileStream stream = File.OpenRead(fileName))
                {
                    int c;
                    while ((c = stream.ReadByte()) != '\n' && c != -1)
                    {
                        headerLine.Append((char)c);
                    }
                    int offset = (int)stream.Position;
                    mFileInfo = new FileInfo { FileName = fileName, BitmapOffset = offset, BitmapSize = (int)(stream.Length - offset) };
                }
                string[] header = headerLine.ToString().Split(' ');
                mInfo = new BitmapInfo
                {
                    BitmapId = bitmapId,
                    Type = Enum.Parse<BitmapType>(header[0]),
                    PixelWidth = int.Parse(header[1]),
                    PixelHeight = int.Parse(header[2]),
                    ResolutionX = int.Parse(header[3]),
                    ResolutionY = int.Parse(header[4]),
                    ExternalId = int.Parse(header[5]),
                    SizeCompressed = mFileInfo.BitmapSize
                };
            }

            public BitmapInfo GetInfo()
            {
                return mInfo;
            }

            public FileInfo OpenFile(OpenMode mode)
            {
                return mFileInfo;
            }

            public void Close()
            {
                // Nothing is held open: the transfer opens the file itself.
                Dus.Trace2(mFileInfo.FileName);
            }
        }
    }
}
