using System;

namespace Assets.Scripts.NakamaDir
{
    /// <summary>Сообщение чата, как его показывает UI.</summary>
    [Serializable]
    public class ChatMessage
    {
        public string MessageId;
        public string SenderId;
        public string Username;
        public string Text;
        /// <summary>
        /// Field names here are used by the UI as they stand. ChatMessageContent below mirrors the
        /// JSON instead.
        /// </summary>
        public DateTime CreateTime;
    }

    /// <summary>Содержимое сообщения канала Nakama: {"text": "..."}.</summary>
    [Serializable]
    public class ChatMessageContent
    {
        /// <summary>
        /// Lowercase to match the "text" key exactly, because JsonUtility maps fields by name.
        /// </summary>
        public string text;
    }
}
