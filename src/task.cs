/*
 * Defines eight named states, numbered from zero in declaration order, from Nothing to BadClose.
 */
namespace UpdateSK {
    
    
    /// <summary>
    /// task
    /// </summary>
    public enum task {
        
        Nothing,
        
        CloseApps,
        
        Downloading,
        
        RollBack,
        
        WaitForApply,
        
        ApplyUpdate,
        
        GoodClose,
        
        BadClose,
    }
}
