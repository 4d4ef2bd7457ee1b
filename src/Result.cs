using System;

namespace templates
{
    /// <summary>
    /// Outcome of a provider call: Code 200 is success, any other code is a failure described by
    /// SubCode, Message and Description.
    /// </summary>
    public class Result
    {
        public short Code { get; set; }
        public short SubCode { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The response text as received, kept for diagnostics.
        /// </summary>
        public string Raw { get; set; }
        public bool Success => Code == 200;
        public bool Fail => !Success;

        public Result(short code, string message)
        {
            Code = code;
            Message = message;
        }

        public override string ToString() => $"{Code} {SubCode} {Message} {Description}";
    }

    /// <summary>
    /// Result that carries a value; a failure can be copied from a Result of another type.
    /// </summary>
    public class Result<T> : Result
    {
        public T Value { get; set; }

        public Result(T value) : base(200, null)
        {
            Value = value;
        }

        public Result(short code, string message) : base(code, message)
        {
        }

        /// <summary>
        /// A failure with code 2001 and the exception's message.
        /// </summary>
        public Result(Exception ex) : base(2001, ex.Message)
        {
        }

        /// <summary>
        /// Copies Code, SubCode, Message and Description; the value is not copied.
        /// </summary>
        public Result(Result other) : base(other.Code, other.Message)
        {
            SubCode = other.SubCode;
            Description = other.Description;
        }
    }
}
