// Stand-in for the ATOL fiscal driver v10 : the driver calls the fiscal printer classes make, each returning 0 or -1.
namespace Atol.Drivers10.Fptr
{
    public interface IFptr
    {
        int open();
        bool isOpened();
        int close();
        void destroy();
        int errorCode();
        string errorDescription();
        void setParam(int paramId, int value);
        void setParam(int paramId, uint value);
        void setParam(int paramId, long value);
        void setParam(int paramId, double value);
        void setParam(int paramId, string value);
        string getParamString(int paramId);
        uint getParamInt(int paramId);
        bool getParamBool(int paramId);
        double getParamDouble(int paramId);
        int openReceipt();
        int closeReceipt();
        int cancelReceipt();
        int checkDocumentClosed();
        int continuePrint();
        int report();
        int cashIncome();
        int cashOutcome();
        int registration();
        int payment();
        int queryData();
        int reportElectronicJournal();
        int operatorLogin();
        int beginMarkingCodeValidation();
        int getMarkingCodeValidationStatus();
        int acceptMarkingCode();
    }
}
