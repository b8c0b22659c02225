/*
 * Plain data holder pairing an integer index with three string values.
 */
using System;


namespace EVMETOR.DownLoad
{
    public class ColModel
    {
        public int Index { get; set; }
        public string colName { get; set; }
        public string colPer { get; set; }
        public string path { get; set; }
    }
}
