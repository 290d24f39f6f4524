/*
 * One planned step: copy or download the half-open byte range from start to end.
 */
namespace Squirrel.blockmap;

internal class Operation
{
    public OperationKind kind;
    public long start;
    public long end;
}

internal enum OperationKind
{
    COPY,
    DOWNLOAD,
}
