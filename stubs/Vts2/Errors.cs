// Stand-in for the host's errors (VTS2.Base.Data): error codes and descriptions, validation
// messages and schema errors.
using System;

namespace VTS2.Base.Data
{
   /// <summary>The base of a class that declares its error codes as static ErrorCode fields.</summary>
   public class ReflectionErrorCodeProvider
   {
   }

   public class ErrorCode
   {
      public ErrorCode(string a_code)
      {
         Code = a_code;
      }

      public string Code { get; }

      public override string ToString() => Code;
   }

   public enum ErrorCategory
   {
      Technical,
      Business
   }

   /// <summary>An error of a record: its code, message, schema path, category and level.</summary>
   public class ErrorDescr
   {
      public ErrorDescr(ErrorCode a_code)
      {
         Code = a_code;
      }

      public ErrorCode Code { get; }
      public string Message { get; set; }
      public SchemaPath Path { get; set; }
      public ErrorCategory Category { get; set; }
      public int Level { get; set; }
      public string Exception { get; set; }

      public ErrorDescr SetLevel(int a_level)
      {
         Level = a_level;
         return this;
      }

      public override string ToString() => Code + ": " + Message;
   }

   public class DescribedException : Exception
   {
      public DescribedException(ErrorDescr a_error)
         : base(a_error.Message)
      {
         Error = a_error;
      }

      public ErrorDescr Error { get; }
   }

   public enum ErrorStatus
   {
      Warning,
      Error,
      ERROR = Error,
      Failed
   }

   /// <summary>A message of a block's or schema's validation.</summary>
   public class ValidationMsg
   {
      public ValidationMsg(ErrorStatus a_status, string a_message)
      {
         Status = a_status;
         Message = a_message;
      }

      public ErrorStatus Status { get; }
      public string Message { get; }

      public override string ToString() => Status + ": " + Message;
   }

   /// <summary>An error found while a mapping evaluates a schema, at a schema path.</summary>
   public class SchemaError
   {
      public SchemaError(SchemaPath a_path, string a_message, ErrorStatus a_status)
      {
         Path = a_path;
         Message = a_message;
         Status = a_status;
      }

      public SchemaPath Path { get; }
      public string Message { get; }
      public ErrorStatus Status { get; }

      public override string ToString() => Status + " at " + Path + ": " + Message;
   }

   public class PathResolveException : Exception
   {
      public PathResolveException(string a_message)
         : base(a_message)
      {
      }
   }

   public enum ModificationType
   {
      Other,
      SchemaUpdateNeeded
   }
}
