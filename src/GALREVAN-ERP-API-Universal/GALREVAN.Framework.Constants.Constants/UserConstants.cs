using System;

namespace GALREVAN.Framework.Constants.Constants
{
    public static class UserConstants
    {
        /// <summary>
        /// Actor of the jobs that the system runs by itself
        /// </summary>
        public static readonly Guid InternalSystemUserId = new Guid("00000000-0000-0000-0000-000000000001");
    }
}
