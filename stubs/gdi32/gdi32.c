/*
 * Stand-in for Windows' Gdi32.dll under Mono: only CreateRoundRectRgn, which DragArea calls.
 * It returns a libgdiplus region of the rectangle (the corners stay square), which Mono's
 * Region.FromHrgn accepts. Built as libGdi32.so next to SyriDor.exe by src/SyriDor.csproj.
 */
typedef struct { float X, Y, Width, Height; } GpRectF;

extern int GdipCreateRegionRect(const GpRectF *rect, void **region);

void *CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse)
{
    GpRectF rect = { nLeftRect, nTopRect, nRightRect - nLeftRect, nBottomRect - nTopRect };
    void *region = 0;
    GdipCreateRegionRect(&rect, &region);
    return region;
}
