/*
 * Holds an integer id, a path string and a scan status, and turns the status into a resource
 * message. Hashing, equality and ordering all use the id alone, so two instances with the same id
 * but different paths count as equal.
 */
using System;

using IpCameraViewer.Tools.Static;

namespace IpCameraViewer.Pages
{
    public class CheckedPath : IComparable
    {
        public CheckedPath(int id, string path)
        {
            _id = id;
            _path = path;
        }
    
        public int OrderNum { get; set; }

        public long GetId()
        {
            return _id;
        }
    
        public long Id => _id;
    
        public string Path => _path;
    
        public Const.PathStatus PathStatus { get; set; }
    
        public string Result
        {
            get
            {
                // Statuses other than FAIL, AUTH_ERROR and SUCCESS fall through to an empty
                // string.
                if (PathStatus == Const.PathStatus.FAIL)
                    return Properties.Resources.AddCamera_ScanResultIncorrect_Message;
    
                if (PathStatus == Const.PathStatus.AUTH_ERROR)
                    return Properties.Resources.AddCamera_ScanResultDenied_Message;
    
                if (PathStatus == Const.PathStatus.SUCCESS)
                    return Properties.Resources.AddCamera_ScanResultOk_Message;
    
                return string.Empty;
            }
        }
    
        public override int GetHashCode()
        {
            return _id;
        }

        public int CompareTo(Object obj)
        {
            // Orders by the difference of hash codes, which for another CheckedPath is its id: ids
            // 3 and 7 give -4, so id 3 sorts first.
            return GetHashCode() - obj.GetHashCode();
        }

        public override bool Equals(Object o)
        {
            return o.GetHashCode() == GetHashCode();
        }

        private readonly int _id;
        private readonly string _path;
    }
}
