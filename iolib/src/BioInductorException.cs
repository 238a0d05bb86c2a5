/*
 * Declares an exception type that adds no members of its own.
 */
using System;

namespace iolib
{
    public class BioInductorException : Exception
    {
    }
}
