/*
 * A success or failure wrapper that the updater's fallible steps return instead of throwing.
 * Callers check IsSuccess, then read Exception, or Content for Result<T>.
 */
using System;

namespace Updater
{
    public class Result
    {
        protected Result() { }

        public static Result Success()
        {
            return new Result { IsSuccess = true };
        }

        public static Result Fail(Exception exception = null)
        {
            return new Result { IsSuccess = false, Exception = exception };
        }
        public static Result<T> Success<T>(T content)
        {
            return new Result<T>(true, content);
        }

        public static Result<T> Fail<T>(Exception exception = null)
        {
            // A failed typed result carries default(T) as its Content, so callers must check
            // IsSuccess before using it; Exception is null when none was passed.
            return new Result<T>(false, default(T)) { Exception = exception };
        }


        public bool IsSuccess { get; protected set; }
        public Exception Exception { get; protected set; }
    }
    public class Result<T> : Result
    {
        public Result(bool isSuccess, T content)
        {
            IsSuccess = isSuccess;
            Content = content;
        }
        public T Content { get; }
    }
}
