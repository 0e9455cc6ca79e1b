/*
 * An empty public class in the application namespace with no members.
 */
namespace MedOCRBackend.Application;

public class Class1
{
}
