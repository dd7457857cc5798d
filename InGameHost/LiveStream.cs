namespace InGameHostLibrary
{
    /// <summary>
    /// A live stream in the host's list. Its id is the URL as entered, trimmed.
    /// </summary>
    public class LiveStream
    {
        public string Id { get; private set; }

        public LiveStream(string url)
        {
            Id = url.Trim();
        }
    }
}
