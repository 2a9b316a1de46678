/*
 * Contract for reading a test revision's number by its Guid.
 */
using System;

namespace DatabaseHandler.Tables
{
    public interface TestRevisions
    {
        int GetVersion(Guid id);
    }
}
