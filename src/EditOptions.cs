using System.Windows;

namespace Imiji
{
    /// <summary>
    /// 한 장을 어떻게 고칠지: 돌리기 → 뒤집기 → 기울이기 → 자르기 → 크기, 그리고 저장 형식.
    /// </summary>
    internal sealed class EditOptions
    {
        /// <summary>시계방향 90° 돌리기 횟수 (0–3).</summary>
        public int Rotate { get; set; }
        /// <summary>좌우 뒤집기.</summary>
        public bool FlipH { get; set; }
        /// <summary>돌린 뒤 기울이는 각도 (도, 시계방향).</summary>
        public double Angle { get; set; }
        /// <summary>기울인 그림을 안쪽의 가장 큰 바른 네모로 자를지 (아니면 모서리가 들어가게 넓힘).</summary>
        public bool AngleCrop { get; set; }
        /// <summary>돌리고 뒤집고 기울인 그림에서 남길 곳 (0–1 비율). null이면 자르지 않음.</summary>
        public Rect? Crop { get; set; }
        /// <summary>긴 쪽 픽셀. 0이면 크기 그대로.</summary>
        public int LongSide { get; set; }
        /// <summary>LongSide보다 작은 사진을 키울지.</summary>
        public bool Enlarge { get; set; }
        /// <summary>null이면 원래 형식, 아니면 ImageEdit.Formats 중 하나.</summary>
        public string Format { get; set; }
        /// <summary>JPG 품질 (1–100).</summary>
        public int Quality { get; set; }
    }
}
