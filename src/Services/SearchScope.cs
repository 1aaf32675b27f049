namespace MemoTree.Services;

public enum SearchScope
{
    Node,
    Document,
    AllDocuments
}
