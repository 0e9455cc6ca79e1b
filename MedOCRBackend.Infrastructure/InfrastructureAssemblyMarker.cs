/*
 * Declares an empty class with no members, usable as a type handle for this assembly.
 */
namespace MedOCRBackend.Infrastructure;

public class InfrastructureAssemblyMarker
{

}
