using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Imiji
{
    /// <summary>
    /// OCR에 넘길 그림: 미리 곱한 BGRA8 바이트(줄 사이 빈칸 없음)와 그 크기.
    /// </summary>
    internal sealed class OcrImage
    {
        public byte[] Bgra;
        public int Width, Height;

        /// <summary>긴 쪽이 maxSide를 넘으면 줄이고(키우지는 않음) BGRA8로 바꾼다.</summary>
        public static OcrImage From(BitmapSource picture, int maxSide)
        {
            BitmapSource bmp = picture;
            int longSide = Math.Max(picture.PixelWidth, picture.PixelHeight);
            if (longSide > maxSide)
            {
                double k = (double)maxSide / longSide;
                bmp = new TransformedBitmap(picture, new ScaleTransform(k, k));
            }
            bmp = new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
            var img = new OcrImage { Width = bmp.PixelWidth, Height = bmp.PixelHeight };
            img.Bgra = new byte[img.Width * img.Height * 4];
            bmp.CopyPixels(img.Bgra, img.Width * 4, 0);
            return img;
        }
    }

    /// <summary>한 장에서 읽은 결과: 쪽 번호, 글자, 읽힌 그림 크기, 낱말 상자.</summary>
    internal sealed class OcrPageResult
    {
        public int Page;
        public string Text;
        public int ImageWidth, ImageHeight;
        public List<OcrWord> Words = new List<OcrWord>();
    }

    /// <summary>OCR 언어 하나: 태그, 보기 이름, 설치됐는가.</summary>
    internal sealed class OcrLangInfo
    {
        public string Tag;
        public string Name;
        public bool Installed;
    }
}
