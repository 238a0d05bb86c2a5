using System;
using RdpCore.Host;

namespace IxvaNo.Classes
{
    public class ChatMessageModel
    {
        public ChatMessageModel(ChatMessage message)
        {
            AuthorId = message.AuthorId;
            Date = message.Date;
            Message = message.Message;
        }

        public Guid AuthorId { get; set; }
        public DateTime Date { get; set; }
        public string Message { get; set; }
        public string DisplayName { get; set; }
    }
}
