/*
 * Stand-in for libxbr, the native pixel-art scaler (xBR and HQx filters) that
 * XBRResizeWrapperOperation calls through DllImport("libxbr.dll").
 * A plain stand-in: same entry points and data layout, but every filter only
 * replicates each pixel into a factor x factor block; the xBR/HQx algorithms are
 * not rebuilt. Built by 002's project (gcc) as libxbr.so beside the assembly;
 * mono finds it there for "libxbr.dll".
 */
#include <string.h>

typedef struct { int rgbtoyuv[16777216]; } xbr_data;

typedef struct {
    const int *input;
    int *output;
    int inWidth;
    int inHeight;
    int inPitch;   /* bytes per input line */
    int outPitch;  /* bytes per output line */
    const xbr_data *data;
} xbr_params;

/* The real library fills the RGB to YUV table; the stand-in does not read it. */
void xbr_init_data(xbr_data *data) { (void)data; }

static void replicate(const xbr_params *ctx, int factor)
{
    for (int y = 0; y < ctx->inHeight; y++) {
        const int *src = (const int *)((const char *)ctx->input + (size_t)y * ctx->inPitch);
        int *dst = (int *)((char *)ctx->output + (size_t)y * factor * ctx->outPitch);
        for (int x = 0; x < ctx->inWidth; x++)
            for (int i = 0; i < factor; i++) dst[x * factor + i] = src[x];
        for (int j = 1; j < factor; j++)
            memcpy((char *)dst + (size_t)j * ctx->outPitch, dst, (size_t)ctx->inWidth * factor * sizeof(int));
    }
}

void xbr_filter_xbr2x(xbr_params *ctx) { replicate(ctx, 2); }
void xbr_filter_xbr3x(xbr_params *ctx) { replicate(ctx, 3); }
void xbr_filter_xbr4x(xbr_params *ctx) { replicate(ctx, 4); }
void xbr_filter_hq2x(xbr_params *ctx) { replicate(ctx, 2); }
void xbr_filter_hq3x(xbr_params *ctx) { replicate(ctx, 3); }
void xbr_filter_hq4x(xbr_params *ctx) { replicate(ctx, 4); }
