namespace Base
{
    public enum Status
    {
        Success,
        NetworkError,
        NetworkTimeout,
        UnexpectedError
    }

    public struct Result<T>
    {
        public Status Status { get; private set; }
        public T Value { get; private set; }

        public bool IsSuccess
        {
            get { return Status == Status.Success; }
        }

        public static implicit operator Result<T>(T value)
        {
            return new Result<T> { Status = Status.Success, Value = value };
        }

        public static implicit operator Result<T>(Status status)
        {
            return new Result<T> { Status = status };
        }
    }

    public delegate void ResultCallback<T>(Result<T> result);
}
