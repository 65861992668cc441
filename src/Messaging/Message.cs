namespace Tallavel.Messaging
{
    public class Message
    {
        public object Parameters { get; set; }

        /// <summary>
        /// This may stay null, for example when only help was asked for.
        /// </summary>
        public string Output { get; set; }

        public bool IsError { get; set; }
    }
}
