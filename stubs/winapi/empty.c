/* STAND-IN for a Windows C++ runtime library (vcruntime140.dll and the like): an empty shared
 * library under that name, so the OCR runner's load check runs for real. */
