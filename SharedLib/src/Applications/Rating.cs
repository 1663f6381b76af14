namespace SharedLib.Applications
{
    using System;

    /// <summary>
    /// Rating of an application: the score, how many ratings it is made of and the newest one's date.
    /// </summary>
    [Serializable]
    public class Rating
    {
        public Rating(int appId, double value, int count, DateTime date)
        {
            AppId = appId;
            Value = value;
            Count = count;
            Date = date;
        }

        public int AppId { get; }
        public double Value { get; }
        public int Count { get; }
        public DateTime Date { get; }
    }
}
