/*
 * Job status, print method and file category enums; PrintRunner fails Unsupported jobs without
 * calling the backend.
 */
namespace ObviTra.Core;

public enum JobStatus
{
    Waiting,
    Printing,
    Printed,
    SentToApp,
    Failed
}
public enum PrintMethod
{
    Document,
    Image,
    Text,
    ShellApp,
    Unsupported
}
public enum FileCategory
{
    Pdf,
    Image,
    Text,
    Word,
    Excel,
    PowerPoint,
    Ebook,
    Xps,
    Web,
    Other
}
