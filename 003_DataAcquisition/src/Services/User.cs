using System;

namespace DataAcquisition.Services
{
    /// <summary>
    /// 用户实体
    /// </summary>
    public class User
    {
        /// <summary>
        /// AuthenticateAsync treats an Id of 0 as no such user. The other fields start as empty
        /// strings and DateTime.MinValue rather than null.
        /// </summary>
        public int Id { get; set; }
        public string Email { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public DateTime LastLogin { get; set; } = DateTime.MinValue;
        public DateTime CreatedAt { get; set; } = DateTime.MinValue;
    }
}
