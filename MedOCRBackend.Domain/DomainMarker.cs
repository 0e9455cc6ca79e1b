/*
 * Empty class with no members, data or behavior.
 */
namespace MedOCRBackend.Domain;

public class DomainMarker
{
}
