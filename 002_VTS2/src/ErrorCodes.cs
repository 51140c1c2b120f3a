/*
 * Holds three public static error codes on a provider class, each built from a string equal to its
 * own field name.
 */
using VTS2.Base.Data;

internal class ErrorCodes : ReflectionErrorCodeProvider
{
	public static ErrorCode ModelDesignerBlock_GroupMissing = new ErrorCode("ModelDesignerBlock_GroupMissing");
	public static ErrorCode ModelDesignerBlock_ModelException = new ErrorCode("ModelDesignerBlock_ModelException");
	public static ErrorCode ModelDesignerBlock_ProcessDataFailed = new ErrorCode("ModelDesignerBlock_ProcessDataFailed");
}
