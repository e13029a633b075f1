/*
 * Reports whether an operation succeeded and, if it failed, carries an error message. Instances
 * come only from the two factories.
 */
namespace RetailERP.Domain.Common
{
    public sealed class Result
    {
        private Result(bool isSuccess, string? error)
        {
            IsSuccess = isSuccess;
            Error = error;
        }

        public bool IsSuccess { get; }

        public bool IsFailure => !IsSuccess;

        public string? Error { get; }

        /// <summary>
        /// A successful result always has a null Error.
        /// </summary>
        public static Result Success() => new(true, null);

        /// <summary>
        /// IsFailure is true here, and Error holds the given message.
        /// </summary>
        public static Result Failure(string error) => new(false, error);
    }
}
