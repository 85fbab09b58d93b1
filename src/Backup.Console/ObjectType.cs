/*
 * Kinds of tree entries: file contents (Blob) or nested directories (Tree).
 */
namespace Backup
{
    public enum ObjectType
    {
        Blob,
        Tree
    }
}
