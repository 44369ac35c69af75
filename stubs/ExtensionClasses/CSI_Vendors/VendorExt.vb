' Stand-in for a SyteLine VB extension-class source: the call-site scanner parses it, nothing compiles it.
Imports CSI_Internal
Imports CSI_Internal.Material

Namespace Purchasing
    <IDOExtensionClass("SLVendors")>
    Public Class VendorExt
        Inherits CSIExtensionClassBase

        Public Function ReceivePo() As Integer
            Dim audit = GetService(Of IAuditLog)()
            Return 0
        End Function

        Private ReadOnly Property Orders As IOrderService
            Get
                Return Me.GetService(Of IOrderService)()
            End Get
        End Property
    End Class
End Namespace
