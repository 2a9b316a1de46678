/*
 * Contract for creating, listing and updating vacuum test definitions; DBController implements it.
 */
using System.Collections.ObjectModel;

namespace DatabaseHandler.Tables
{
    public interface BaseTests
    {
        int UpdateVacuumTest(Model.Test.VacuumTest vacuumTest);
        ObservableCollection<Model.Test.VacuumTest> GetVacuumTests();
        int CreateVacuumTest(Model.Test.VacuumTest vacuumTest);
    }
}
