namespace galnevex.Services.Responses
{
    /// <summary>
    /// Outcome of a service call: a success flag and, on error, the message for the user.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public static Result FromOk()
        {
            return new Result { Success = true };
        }

        public static Result FromError(string message = "")
        {
            return new Result { Success = false, Message = message };
        }
    }

    /// <summary>
    /// Outcome of a service call that also carries a value when it succeeds.
    /// </summary>
    public class Result<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Value { get; set; }

        public static Result<T> FromOk(T value)
        {
            return new Result<T> { Success = true, Value = value };
        }

        public static Result<T> FromError(string message = "")
        {
            return new Result<T> { Success = false, Message = message };
        }
    }
}
