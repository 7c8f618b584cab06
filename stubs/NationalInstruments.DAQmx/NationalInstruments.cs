// Stand-in for NI-DAQmx .NET (device SDK): no hardware here; written from this repo's callers.
// The callers import the root namespace without using a type from it.
namespace NationalInstruments
{
}
