namespace comm
{
    /// <summary>
    /// 水印文字位置
    /// </summary>
    public enum Position
    {
        Bottom,//底部
        Center//中部
    }
}
