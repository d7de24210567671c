/*
 * advanceddae_ida.c - native bridge between AdvancedDae (src/Core/Solver.cs, class
 * IdaInterop) and SUNDIALS IDA (written against SUNDIALS 6.4, serial N_Vector).
 *
 * Built into libadvanceddae_ida.so beside AdvancedDae.dll by src/AdvancedDae.csproj.
 * All exports are cdecl. ABI 1: ad_stop, ad_step, ad_free.
 * Extended version 2: ad_open_ex, ad_set_analytic, ad_sample, ad_stats_ex.
 *
 * The managed side supplies consistent y0/yp0 (IDACalcIC is never called). Managed
 * callbacks return 0 (ok), 1 (recoverable, non-finite value) or -1 (an exception was
 * captured); these values reach IDA unchanged. Matrices cross the boundary as flat
 * double arrays: dense column-major (col*n + row); band (row, col) at
 * col*(ub+lb+1) + row - col + ub.
 */
#include <limits.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>

#include <ida/ida.h>
#include <nvector/nvector_serial.h>
#include <sunlinsol/sunlinsol_band.h>
#include <sunlinsol/sunlinsol_dense.h>
#include <sunlinsol/sunlinsol_spbcgs.h>
#include <sunlinsol/sunlinsol_spgmr.h>
#include <sunmatrix/sunmatrix_band.h>
#include <sunmatrix/sunmatrix_dense.h>

#ifdef _WIN32
#define AD_EXPORT __declspec(dllexport)
#else
#define AD_EXPORT __attribute__((visibility("default")))
#endif

#define AD_ABI_VERSION 1
#define AD_EXTENDED_VERSION 2
#define AD_CAP_SAMPLE 1   /* ad_sample (IDAGetDky) */
#define AD_CAP_ANALYTIC 2 /* ad_set_analytic (J*v, band preconditioner) */
#define AD_TOO_CLOSE (-60) /* target too close to t0 (IDA's own first-call test) */

/* IdaLinearSolver in SundialsIda.cs. Automatic is resolved by the managed side
   (SelectIdaLinearSolver); if it arrives here it means dense. */
enum { AD_AUTOMATIC = 0, AD_DENSE = 1, AD_GMRES = 2, AD_BICGSTAB = 3 };

/* Managed delegates (IdaInterop.ResCallback, JacCallback, JacVectorCallback).
   The root callback has the residual signature: (t, y, yp, g). */
typedef int (*ad_res_fn)(double t, double *y, double *yp, double *r);
typedef int (*ad_jac_fn)(double t, double cj, double *y, double *yp, double *j);
typedef int (*ad_jv_fn)(double t, double cj, double *y, double *yp,
                        double *v, double *jv);

/* IdaInterop.NativeStats: ten ints, then a double (sequential layout). */
typedef struct {
  int steps, error_tests, nonlinear_failures;
  int residual_evals, jacobian_evals;
  int nonlinear_iters, linear_iters;
  int linear_conv_failures, prec_evals;
  int last_order;
  double last_step;
} ad_stats_t;

typedef struct {
  SUNContext ctx;
  void *mem;
  N_Vector y, yp, atol, work;
  SUNMatrix A;           /* dense Newton matrix (dense solver only) */
  SUNLinearSolver ls;    /* dense, SPGMR or SPBCGS */
  SUNMatrix P;           /* band preconditioner matrix, if any */
  SUNLinearSolver pls;   /* band LU for P */
  double *band;          /* managed band buffer, n*(ub+lb+1) */
  ad_res_fn res, root;
  ad_jac_fn jac, band_jac;
  ad_jv_fn jv;
  int n, nroots, kind, ub, lb;
} ad_handle;

/* ---- IDA callbacks: unwrap the N_Vectors and forward to managed code ---- */

static int res_cb(double t, N_Vector y, N_Vector yp, N_Vector r, void *data)
{
  ad_handle *h = data;
  return h->res(t, NV_DATA_S(y), NV_DATA_S(yp), NV_DATA_S(r));
}

static int root_cb(double t, N_Vector y, N_Vector yp, double *g, void *data)
{
  ad_handle *h = data;
  return h->root(t, NV_DATA_S(y), NV_DATA_S(yp), g);
}

/* Dense SUNMatrix data is column-major with leading dimension n, as the C# side fills it. */
static int jac_cb(double t, double cj, N_Vector y, N_Vector yp, N_Vector r,
                  SUNMatrix J, void *data, N_Vector t1, N_Vector t2, N_Vector t3)
{
  ad_handle *h = data;
  (void)r; (void)t1; (void)t2; (void)t3;
  return h->jac(t, cj, NV_DATA_S(y), NV_DATA_S(yp), SUNDenseMatrix_Data(J));
}

static int jv_cb(double t, N_Vector y, N_Vector yp, N_Vector r, N_Vector v,
                 N_Vector jv, double cj, void *data, N_Vector t1, N_Vector t2)
{
  ad_handle *h = data;
  (void)r; (void)t1; (void)t2;
  return h->jv(t, cj, NV_DATA_S(y), NV_DATA_S(yp), NV_DATA_S(v), NV_DATA_S(jv));
}

/* Preconditioner setup: P = band of dF/dy + cj dF/dyp from managed code, then band LU. */
static int pset_cb(double t, N_Vector y, N_Vector yp, N_Vector r, double cj, void *data)
{
  ad_handle *h = data;
  int width = h->ub + h->lb + 1, flag;
  (void)r;
  flag = h->band_jac(t, cj, NV_DATA_S(y), NV_DATA_S(yp), h->band);
  if (flag != 0) return flag;
  SUNMatZero(h->P);
  for (int col = 0; col < h->n; col++) {
    int first = col - h->ub > 0 ? col - h->ub : 0;
    int last = col + h->lb < h->n - 1 ? col + h->lb : h->n - 1;
    for (int row = first; row <= last; row++)
      SM_ELEMENT_B(h->P, row, col) = h->band[col * width + row - col + h->ub];
  }
  flag = SUNLinSolSetup(h->pls, h->P);
  return flag == 0 ? 0 : (flag > 0 ? 1 : -1); /* singular factor: recoverable */
}

/* Preconditioner solve: P z = r with the stored band LU factors. */
static int psol_cb(double t, N_Vector y, N_Vector yp, N_Vector r, N_Vector rvec,
                   N_Vector zvec, double cj, double delta, void *data)
{
  ad_handle *h = data;
  (void)t; (void)y; (void)yp; (void)r; (void)cj; (void)delta;
  return SUNLinSolSolve(h->pls, h->P, zvec, rvec, 0.0) == 0 ? 0 : -1;
}

/* The plug-in reports failures through flags; keep IDA from printing to stderr. */
static void quiet(int code, const char *module, const char *function, char *msg, void *data)
{
  (void)code; (void)module; (void)function; (void)msg; (void)data;
}

static int clamp_int(long value) { return value > INT_MAX ? INT_MAX : (int)value; }

/* ---- exports ---- */

AD_EXPORT int ad_abi_version(void) { return AD_ABI_VERSION; }
AD_EXPORT int ad_extended_version(void) { return AD_EXTENDED_VERSION; }
AD_EXPORT int ad_capabilities(void) { return AD_CAP_SAMPLE | AD_CAP_ANALYTIC; }

AD_EXPORT void ad_free(ad_handle *h)
{
  if (h == NULL) return;
  if (h->mem != NULL) IDAFree(&h->mem);
  if (h->ls != NULL) SUNLinSolFree(h->ls);
  if (h->pls != NULL) SUNLinSolFree(h->pls);
  if (h->A != NULL) SUNMatDestroy(h->A);
  if (h->P != NULL) SUNMatDestroy(h->P);
  if (h->y != NULL) N_VDestroy(h->y);
  if (h->yp != NULL) N_VDestroy(h->yp);
  if (h->atol != NULL) N_VDestroy(h->atol);
  if (h->work != NULL) N_VDestroy(h->work);
  free(h->band);
  if (h->ctx != NULL) SUNContext_Free(&h->ctx);
  free(h);
}

/* Common open: atol points at n values. */
static ad_handle *open_common(int n, double t0, const double *y0, const double *yp0,
                              double rtol, const double *atol,
                              double max_step, double initial_step, double min_step,
                              int max_order, int solver, int ub, int lb,
                              ad_res_fn res, ad_jac_fn jac, int nroots,
                              const int *direction, ad_res_fn root, int *flag)
{
  ad_handle *h = NULL;
  int f = IDA_ILL_INPUT;
  if (n < 1 || y0 == NULL || yp0 == NULL || atol == NULL || res == NULL ||
      nroots < 0 || (nroots > 0 && root == NULL) || solver < AD_AUTOMATIC ||
      solver > AD_BICGSTAB)
    goto fail;
  f = IDA_MEM_FAIL;
  if ((h = calloc(1, sizeof *h)) == NULL) goto fail;
  h->n = n; h->nroots = nroots; h->res = res; h->root = root; h->jac = jac;
  h->kind = solver == AD_AUTOMATIC ? AD_DENSE : solver;
  h->ub = ub; h->lb = lb;
  if (SUNContext_Create(NULL, &h->ctx) != 0) goto fail;
  h->y = N_VNew_Serial(n, h->ctx);
  h->yp = N_VNew_Serial(n, h->ctx);
  h->work = N_VNew_Serial(n, h->ctx);
  if (h->y == NULL || h->yp == NULL || h->work == NULL) goto fail;
  memcpy(NV_DATA_S(h->y), y0, (size_t)n * sizeof(double));
  memcpy(NV_DATA_S(h->yp), yp0, (size_t)n * sizeof(double));
  if ((h->mem = IDACreate(h->ctx)) == NULL) goto fail;
  IDASetErrHandlerFn(h->mem, quiet, NULL);
  if ((f = IDAInit(h->mem, res_cb, t0, h->y, h->yp)) != IDA_SUCCESS) goto fail;
  if ((f = IDASetUserData(h->mem, h)) != IDA_SUCCESS) goto fail;
  f = IDA_MEM_FAIL;
  if ((h->atol = N_VNew_Serial(n, h->ctx)) == NULL) goto fail;
  memcpy(NV_DATA_S(h->atol), atol, (size_t)n * sizeof(double));
  if ((f = IDASVtolerances(h->mem, rtol, h->atol)) != IDA_SUCCESS) goto fail;
  /* 0 leaves IDA's default: no maximum step, estimated initial step, no minimum. */
  if (max_step > 0.0 && (f = IDASetMaxStep(h->mem, max_step)) != IDA_SUCCESS) goto fail;
  if (initial_step > 0.0 && (f = IDASetInitStep(h->mem, initial_step)) != IDA_SUCCESS) goto fail;
  if (min_step > 0.0 && (f = IDASetMinStep(h->mem, min_step)) != IDA_SUCCESS) goto fail;
  if (max_order > 0 && (f = IDASetMaxOrd(h->mem, max_order)) != IDA_SUCCESS) goto fail;

  f = IDA_MEM_FAIL;
  if (h->kind == AD_DENSE) {
    if ((h->A = SUNDenseMatrix(n, n, h->ctx)) == NULL) goto fail;
    if ((h->ls = SUNLinSol_Dense(h->y, h->A, h->ctx)) == NULL) goto fail;
  } else {
    /* Krylov dimension: n for small systems (exact in one cycle), at most 30. */
    int krylov = n < 30 ? n : 30;
    h->ls = h->kind == AD_GMRES ? SUNLinSol_SPGMR(h->y, SUN_PREC_NONE, krylov, h->ctx)
                                : SUNLinSol_SPBCGS(h->y, SUN_PREC_NONE, krylov, h->ctx);
    if (h->ls == NULL) goto fail;
  }
  if ((f = IDASetLinearSolver(h->mem, h->ls, h->A)) != IDA_SUCCESS) goto fail;
  /* Only the dense solver takes the Jacobian callback; without one IDA uses differences. */
  if (h->kind == AD_DENSE && jac != NULL &&
      (f = IDASetJacFn(h->mem, jac_cb)) != IDA_SUCCESS) goto fail;

  if (nroots > 0) {
    if ((f = IDARootInit(h->mem, nroots, root_cb)) != IDA_SUCCESS) goto fail;
    if (direction != NULL &&
        (f = IDASetRootDirection(h->mem, (int *)direction)) != IDA_SUCCESS) goto fail;
  }
  if (flag != NULL) *flag = IDA_SUCCESS;
  return h;

fail:
  if (flag != NULL) *flag = f;
  ad_free(h);
  return NULL;
}

AD_EXPORT ad_handle *ad_open_ex(int n, double t0, const double *y0, const double *yp0,
                                double rtol, const double *atol, double max_step,
                                double initial_step, double min_step, int max_order,
                                int linear_solver, int upper_band, int lower_band,
                                ad_res_fn res, ad_jac_fn jac, int nroots,
                                const int *direction, ad_res_fn root, int *flag)
{
  return open_common(n, t0, y0, yp0, rtol, atol, max_step, initial_step, min_step,
                     max_order, linear_solver, upper_band, lower_band, res, jac,
                     nroots, direction, root, flag);
}

AD_EXPORT int ad_stop(ad_handle *h, double target)
{
  return h == NULL ? IDA_MEM_NULL : IDASetStopTime(h->mem, target);
}

/* Iterative solvers only: user J*v, and with a band callback a band-LU left
   preconditioner over the bandwidths given to ad_open_ex. */
AD_EXPORT int ad_set_analytic(ad_handle *h, ad_jv_fn jv, ad_jac_fn band)
{
  int f;
  if (h == NULL) return IDA_MEM_NULL;
  if (h->kind == AD_DENSE || (band != NULL && (h->ub < 0 || h->lb < 0)))
    return IDA_ILL_INPUT;
  h->jv = jv;
  if (jv != NULL && (f = IDASetJacTimes(h->mem, NULL, jv_cb)) != IDA_SUCCESS) return f;
  if (band == NULL) return IDA_SUCCESS;
  h->band_jac = band;
  if (h->P == NULL) {
    h->band = malloc((size_t)h->n * (size_t)(h->ub + h->lb + 1) * sizeof(double));
    h->P = SUNBandMatrix(h->n, h->ub, h->lb, h->ctx); /* storage includes LU fill */
    if (h->band == NULL || h->P == NULL) return IDA_MEM_FAIL;
    if ((h->pls = SUNLinSol_Band(h->y, h->P, h->ctx)) == NULL) return IDA_MEM_FAIL;
    if ((f = SUNLinSolInitialize(h->pls)) != 0) return f;
  }
  f = h->kind == AD_GMRES ? SUNLinSol_SPGMRSetPrecType(h->ls, SUN_PREC_LEFT)
                          : SUNLinSol_SPBCGSSetPrecType(h->ls, SUN_PREC_LEFT);
  if (f != 0) return f;
  return IDASetPreconditioner(h->mem, pset_cb, psol_cb);
}

/* State and derivative at t inside the last step (IDAGetDky orders 0 and 1). */
AD_EXPORT int ad_sample(ad_handle *h, double t, double *y, double *yp)
{
  int f;
  size_t bytes;
  if (h == NULL) return IDA_MEM_NULL;
  bytes = (size_t)h->n * sizeof(double);
  if ((f = IDAGetDky(h->mem, t, 0, h->work)) != IDA_SUCCESS) return f;
  memcpy(y, NV_DATA_S(h->work), bytes);
  if ((f = IDAGetDky(h->mem, t, 1, h->work)) != IDA_SUCCESS) return f;
  memcpy(yp, NV_DATA_S(h->work), bytes);
  return IDA_SUCCESS;
}

/* One IDA_ONE_STEP call toward target. Returns IDA's flag: 0, IDA_TSTOP_RETURN (1),
   IDA_ROOT_RETURN (2, roots filled by IDAGetRootInfo) or a negative failure. */
AD_EXPORT int ad_step(ad_handle *h, double target, double *t, double *y, double *yp,
                      int *roots)
{
  long steps = 0;
  double now = 0.0, reached;
  int f;
  if (h == NULL) return IDA_MEM_NULL;
  IDAGetNumSteps(h->mem, &steps);
  IDAGetCurrentTime(h->mem, &now);
  reached = now;
  if (t != NULL) *t = now;
  if (steps == 0) {
    /* IDASolve's first-call test (tout too close to t0), reported with its own code. */
    double distance = fabs(target - now);
    double roundoff = 2.0 * SUN_UNIT_ROUNDOFF * (fabs(now) + fabs(target));
    if (distance == 0.0 || distance < roundoff) return AD_TOO_CLOSE;
  }
  f = IDASolve(h->mem, target, &reached, h->y, h->yp, IDA_ONE_STEP);
  if (t != NULL) *t = reached;
  memcpy(y, NV_DATA_S(h->y), (size_t)h->n * sizeof(double));
  memcpy(yp, NV_DATA_S(h->yp), (size_t)h->n * sizeof(double));
  if (roots != NULL && h->nroots > 0) {
    if (f == IDA_ROOT_RETURN) IDAGetRootInfo(h->mem, roots);
    else memset(roots, 0, (size_t)h->nroots * sizeof(int));
  }
  return f;
}

AD_EXPORT void ad_stats_ex(ad_handle *h, ad_stats_t *s)
{
  long v = 0, w = 0;
  int order = 0;
  double last = 0.0;
  if (s == NULL) return;
  memset(s, 0, sizeof *s);
  if (h == NULL) return;
  IDAGetNumSteps(h->mem, &v); s->steps = clamp_int(v);
  IDAGetNumErrTestFails(h->mem, &v); s->error_tests = clamp_int(v);
  IDAGetNumNonlinSolvConvFails(h->mem, &v); s->nonlinear_failures = clamp_int(v);
  /* All residual calls: IDA's own plus difference quotients in the linear solver. */
  v = w = 0; IDAGetNumResEvals(h->mem, &v); IDAGetNumLinResEvals(h->mem, &w);
  s->residual_evals = clamp_int(v + w);
  /* Dense: Jacobian evaluations; iterative: Jacobian-vector products. */
  v = w = 0; IDAGetNumJacEvals(h->mem, &v); IDAGetNumJtimesEvals(h->mem, &w);
  s->jacobian_evals = clamp_int(v + w);
  v = 0; IDAGetNumNonlinSolvIters(h->mem, &v); s->nonlinear_iters = clamp_int(v);
  v = 0; IDAGetNumLinIters(h->mem, &v); s->linear_iters = clamp_int(v);
  v = 0; IDAGetNumLinConvFails(h->mem, &v); s->linear_conv_failures = clamp_int(v);
  v = 0; IDAGetNumPrecEvals(h->mem, &v); s->prec_evals = clamp_int(v);
  IDAGetLastOrder(h->mem, &order); s->last_order = order;
  IDAGetLastStep(h->mem, &last); s->last_step = last;
}
