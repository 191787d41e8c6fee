// Stand-in for OPTDEVLib, a COM interop library NullLogMessage imports and nothing calls.
namespace OPTDEVLib
{
}
