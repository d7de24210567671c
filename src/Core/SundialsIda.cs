namespace AdvancedDae.Core
{
    /// <summary>Selects the linear-algebra strategy used by the SUNDIALS IDA adapter.</summary>
    public enum IdaLinearSolver
    {
        /// <summary>Automatic: let the adapter choose the linear solver.</summary>
        Automatic,
        /// <summary>Dense Newton-matrix solve inside IDA.</summary>
        Dense,
        /// <summary>SPGMR (matrix-free Krylov) linear solver.</summary>
        Gmres,
        /// <summary>SPBCGS (BiCGStab) — alternative Krylov method.</summary>
        BiCgStab,
    }

    /// <summary>Selects the strategy the Smath host should use for the DAE
    /// backend.</summary>
    public enum SolverBackend
    {
        /// <summary>Managed Newton/BDF only (no SUNDIALS).</summary>
        Managed,
        /// <summary>Force SUNDIALS IDA.</summary>
        SundialsIda,
        /// <summary>Auto: SUNDIALS IDA when available, otherwise Managed.</summary>
        Auto,
        /// <summary>Implicit Euler.</summary>
        ImplicitEuler,
        /// <summary>Implicit midpoint.</summary>
        ImplicitMidpoint,
        /// <summary>RadauIIA.</summary>
        RadauIIA,
        /// <summary>Dormand-Prince 4(5).</summary>
        DormandPrince45
    }
}
