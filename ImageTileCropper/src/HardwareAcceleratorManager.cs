using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;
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

        /// <summary>
        /// When true, ILGPU's CPU accelerator is used if neither a CUDA device nor an OpenCL GPU is
        /// found; it stands in for a GPU on machines that have none.
        /// </summary>
        public static bool UseCPUAccelerator = false;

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
            if (context == null) context = Context.Create(builder => builder.AllAccelerators());
            if (context.GetCudaDevices().Count > 0)
            {
                gpuAccelerator = context.CreateCudaAccelerator(0);
            }
            else
            {
                // Every OpenCL GPU in the list creates an accelerator, and each one replaces the
                // previous, which is disposed.
                foreach (var device in context.GetCLDevices())
                {
                    if (device.DeviceType == CLDeviceType.CL_DEVICE_TYPE_GPU)
                    {
                        gpuAccelerator?.Dispose();
                        gpuAccelerator = device.CreateCLAccelerator(context);
                    }
                }
            }
            if (gpuAccelerator == null && UseCPUAccelerator) gpuAccelerator = context.CreateCPUAccelerator(0);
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
            if (gpuAccelerator != null)
            {
                gpuAccelerator.Dispose();
                gpuAccelerator = null;
            }
            if (context != null)
            {
                context.Dispose();
                context = null;
            }
        }

    }
}
