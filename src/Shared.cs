/*
 * One file offered to phones: number, disk path, shown name, bytes.
 */
namespace PridaRen
{
    /// <summary>パソコンからスマホへ配るファイル。Id は /dl?id= で使う番号</summary>
    internal class Shared
    {
        public int Id;
        public string Path;
        public string Name;
        public long Size;
    }
}
