/*
 * Contract for storing one test result; DBController implements it.
 */
using Model.Test.Result;

namespace DatabaseHandler.Tables
{
    public interface Results
    {
        int CreateTestResult(TestResult testResult);
    }
}
