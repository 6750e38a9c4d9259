using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.Cuda;
using ILGPU.Runtime.OpenCL;

namespace ImageTileCropper
{
    /// <summary>
    /// Holds one process-wide accelerator, created on first use. A CUDA device is preferred;
    /// otherwise an OpenCL GPU is used.
    /// </summary>
    public static class HardwareAcceleratorManager
    {
        static private Accelerator gpuAccelerator;

        static private Context context { get; set; }

        public static Accelerator GPUAccelerator
        {
            get
            {
                getGPUAccelerator();
                return gpuAccelerator;
            }
        }

        private static void getGPUAccelerator()
        {
            if (gpuAccelerator != null) return;
            if (CudaAccelerator.CudaAccelerators.Length > 0)
            {
                if (context == null) context = new Context();
                gpuAccelerator = Accelerator.Create(context, CudaAccelerator.CudaAccelerators[0]);
            }
            else
            {
                // Every OpenCL GPU in the list creates an accelerator, and each one replaces the
                // previous.
                foreach (var i in CLAccelerator.CLAccelerators)
                {
                    if (i.DeviceType == CLDeviceType.CL_DEVICE_TYPE_GPU)
                    {
                        if (context == null) context = new Context();
                        gpuAccelerator = Accelerator.Create(context, i);
                    }
                }
            }
        }

        public static bool IsGPUAvailable()
        {
            // gpuAccelerator stays null when neither a CUDA device nor an OpenCL GPU is found, so
            // later calls search again.
            if (gpuAccelerator == null) getGPUAccelerator();
            return gpuAccelerator != null;
        }

        public static void Dispose()
        {
            if (context != null)
            {
                context.Dispose();
                context = null;
            }
            // Reading GPUAccelerator here goes through the getter, which may create an accelerator
            // first.
            if (GPUAccelerator != null)
            {
                GPUAccelerator.Dispose();
                gpuAccelerator = null;
            }
        }

    }
}
