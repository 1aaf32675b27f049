namespace MemoTree.Models;

public enum NodeType
{
    Memo,
    Pdf
}
