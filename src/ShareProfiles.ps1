# Share profiles: the folders this computer shares on the LAN, the accounts allowed to reach each
# one and their rights. Run elevated by FileShareEngine.
#   no argument          shows a window to manage accounts and share rights, until it is closed
#   -Remove64 <base64>   stops sharing the folder whose share name is the UTF-8 text in base64
# Exit codes: 0 done (or the window closed with nothing failed), 8 some changes failed while others
# were made, 1 nothing could be done.
param(
    [string]$Remove64
)

if ($Remove64) {
    try {
        $name = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String($Remove64))
        Remove-SmbShare -Name $name -Force -ErrorAction Stop
        exit 0
    }
    catch {
        exit 1
    }
}

Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing
[System.Windows.Forms.Application]::EnableVisualStyles()

$script:done = 0
$script:failed = 0

function Get-FolderShares {
    # Disk shares only, without the hidden administrative ones (names ending in $).
    @(Get-SmbShare -Special $false -ErrorAction SilentlyContinue | Where-Object { $_.ShareType -eq 'FileSystemDirectory' -and -not $_.Name.EndsWith('$') })
}

function Invoke-Change([scriptblock]$change, [string]$what) {
    try {
        & $change
        $script:done++
        $status.Text = $what
    }
    catch {
        $script:failed++
        $status.Text = $what + ' ไม่สำเร็จ: ' + $_.Exception.Message
    }
    Update-Lists
}

$form = New-Object System.Windows.Forms.Form
$form.Text = 'จัดการบัญชีและสิทธิ์แชร์'
$form.StartPosition = 'CenterScreen'
$form.Size = New-Object System.Drawing.Size(760, 520)
$form.MinimumSize = New-Object System.Drawing.Size(640, 420)
$form.Font = New-Object System.Drawing.Font('Leelawadee UI', 9)

$layout = New-Object System.Windows.Forms.TableLayoutPanel
$layout.Dock = 'Fill'
$layout.Padding = New-Object System.Windows.Forms.Padding(10)
$layout.ColumnCount = 2
$layout.RowCount = 4
[void]$layout.ColumnStyles.Add((New-Object System.Windows.Forms.ColumnStyle('Percent', 45)))
[void]$layout.ColumnStyles.Add((New-Object System.Windows.Forms.ColumnStyle('Percent', 55)))
[void]$layout.RowStyles.Add((New-Object System.Windows.Forms.RowStyle('AutoSize')))
[void]$layout.RowStyles.Add((New-Object System.Windows.Forms.RowStyle('Percent', 100)))
[void]$layout.RowStyles.Add((New-Object System.Windows.Forms.RowStyle('AutoSize')))
[void]$layout.RowStyles.Add((New-Object System.Windows.Forms.RowStyle('AutoSize')))
$form.Controls.Add($layout)

$sharesLabel = New-Object System.Windows.Forms.Label
$sharesLabel.Text = 'โฟลเดอร์ที่แชร์'
$sharesLabel.AutoSize = $true
$accessLabel = New-Object System.Windows.Forms.Label
$accessLabel.Text = 'บัญชีและสิทธิ์'
$accessLabel.AutoSize = $true
$layout.Controls.Add($sharesLabel, 0, 0)
$layout.Controls.Add($accessLabel, 1, 0)

$shares = New-Object System.Windows.Forms.ListView
$shares.View = 'Details'
$shares.FullRowSelect = $true
$shares.MultiSelect = $false
$shares.HideSelection = $false
$shares.Dock = 'Fill'
[void]$shares.Columns.Add('ชื่อแชร์', 120)
[void]$shares.Columns.Add('โฟลเดอร์', 200)
$layout.Controls.Add($shares, 0, 1)

$access = New-Object System.Windows.Forms.ListView
$access.View = 'Details'
$access.FullRowSelect = $true
$access.MultiSelect = $false
$access.HideSelection = $false
$access.Dock = 'Fill'
[void]$access.Columns.Add('บัญชี', 200)
[void]$access.Columns.Add('สิทธิ์', 110)
[void]$access.Columns.Add('อนุญาต/ปฏิเสธ', 100)
$layout.Controls.Add($access, 1, 1)

$tools = New-Object System.Windows.Forms.FlowLayoutPanel
$tools.Dock = 'Fill'
$tools.AutoSize = $true
$tools.WrapContents = $true
$layout.Controls.Add($tools, 0, 2)
$layout.SetColumnSpan($tools, 2)

$accountLabel = New-Object System.Windows.Forms.Label
$accountLabel.Text = 'บัญชี'
$accountLabel.AutoSize = $true
$accountLabel.Margin = New-Object System.Windows.Forms.Padding(3, 9, 3, 3)
$account = New-Object System.Windows.Forms.ComboBox
$account.Width = 170
$account.Margin = New-Object System.Windows.Forms.Padding(3, 5, 3, 3)

function New-ToolButton([string]$text) {
    $button = New-Object System.Windows.Forms.Button
    $button.Text = $text
    $button.AutoSize = $true
    $tools.Controls.Add($button)
    $button
}

$tools.Controls.Add($accountLabel)
$tools.Controls.Add($account)
$readButton = New-ToolButton 'ให้สิทธิ์อ่านอย่างเดียว'
$changeButton = New-ToolButton 'ให้สิทธิ์อ่าน/เขียน'
$revokeButton = New-ToolButton 'ถอนสิทธิ์บัญชีนี้'
$userButton = New-ToolButton 'เพิ่มบัญชีสำหรับแชร์…'
$stopButton = New-ToolButton 'หยุดแชร์โฟลเดอร์นี้'

$status = New-Object System.Windows.Forms.Label
$status.AutoSize = $true
$status.Text = 'เลือกโฟลเดอร์ที่แชร์ แล้วเลือกบัญชีเพื่อกำหนดสิทธิ์'
$layout.Controls.Add($status, 0, 3)
$layout.SetColumnSpan($status, 2)

function Get-SelectedShare {
    if ($shares.SelectedItems.Count -eq 0) { return $null }
    $shares.SelectedItems[0].Text
}

function Update-Access {
    $access.Items.Clear()
    $name = Get-SelectedShare
    if (-not $name) { return }
    foreach ($entry in @(Get-SmbShareAccess -Name $name -ErrorAction SilentlyContinue)) {
        $item = New-Object System.Windows.Forms.ListViewItem($entry.AccountName)
        [void]$item.SubItems.Add([string]$entry.AccessRight)
        [void]$item.SubItems.Add([string]$entry.AccessControlType)
        [void]$access.Items.Add($item)
    }
}

function Update-Lists {
    $keep = Get-SelectedShare
    $shares.Items.Clear()
    foreach ($share in Get-FolderShares) {
        $item = New-Object System.Windows.Forms.ListViewItem($share.Name)
        [void]$item.SubItems.Add($share.Path)
        [void]$shares.Items.Add($item)
        if ($share.Name -eq $keep) { $item.Selected = $true }
    }
    $text = $account.Text
    $account.Items.Clear()
    [void]$account.Items.Add('Everyone')
    foreach ($user in @(Get-LocalUser -ErrorAction SilentlyContinue | Where-Object { $_.Enabled })) {
        [void]$account.Items.Add($env:COMPUTERNAME + '\' + $user.Name)
    }
    if (-not $text) { $text = 'Everyone' }
    $account.Text = $text
    Update-Access
}

$shares.add_SelectedIndexChanged({ Update-Access })
$access.add_SelectedIndexChanged({
    if ($access.SelectedItems.Count -gt 0) { $account.Text = $access.SelectedItems[0].Text }
})

function Grant-Share([string]$right) {
    $name = Get-SelectedShare
    $who = $account.Text.Trim()
    if (-not $name -or -not $who) { $status.Text = 'เลือกโฟลเดอร์ที่แชร์และบัญชีก่อน'; return }
    Invoke-Change {
        # A new right replaces the account's old one on this share.
        Revoke-SmbShareAccess -Name $name -AccountName $who -Force -ErrorAction SilentlyContinue | Out-Null
        Grant-SmbShareAccess -Name $name -AccountName $who -AccessRight $right -Force -ErrorAction Stop | Out-Null
    } ('กำหนดสิทธิ์ ' + $who + ' บน ' + $name)
}

$readButton.add_Click({ Grant-Share 'Read' })
$changeButton.add_Click({ Grant-Share 'Change' })
$revokeButton.add_Click({
    $name = Get-SelectedShare
    $who = $account.Text.Trim()
    if (-not $name -or -not $who) { $status.Text = 'เลือกโฟลเดอร์ที่แชร์และบัญชีก่อน'; return }
    Invoke-Change { Revoke-SmbShareAccess -Name $name -AccountName $who -Force -ErrorAction Stop | Out-Null } ('ถอนสิทธิ์ ' + $who + ' จาก ' + $name)
})
$stopButton.add_Click({
    $name = Get-SelectedShare
    if (-not $name) { $status.Text = 'เลือกโฟลเดอร์ที่แชร์ก่อน'; return }
    $answer = [System.Windows.Forms.MessageBox]::Show($form, $name, 'หยุดแชร์โฟลเดอร์นี้หรือไม่?', 'YesNo', 'Question')
    if ($answer -ne 'Yes') { return }
    Invoke-Change { Remove-SmbShare -Name $name -Force -ErrorAction Stop } ('หยุดแชร์ ' + $name)
})
$userButton.add_Click({
    # A local account that other computers sign in with to reach the shares.
    $dialog = New-Object System.Windows.Forms.Form
    $dialog.Text = 'เพิ่มบัญชีสำหรับแชร์'
    $dialog.FormBorderStyle = 'FixedDialog'
    $dialog.StartPosition = 'CenterParent'
    $dialog.MinimizeBox = $false
    $dialog.MaximizeBox = $false
    $dialog.ClientSize = New-Object System.Drawing.Size(320, 130)
    $dialog.Font = $form.Font
    $userName = New-Object System.Windows.Forms.TextBox
    $userName.SetBounds(110, 12, 195, 24)
    $password = New-Object System.Windows.Forms.TextBox
    $password.SetBounds(110, 46, 195, 24)
    $password.UseSystemPasswordChar = $true
    $nameLabel = New-Object System.Windows.Forms.Label
    $nameLabel.Text = 'ชื่อบัญชี'
    $nameLabel.SetBounds(12, 15, 95, 20)
    $passwordLabel = New-Object System.Windows.Forms.Label
    $passwordLabel.Text = 'รหัสผ่าน'
    $passwordLabel.SetBounds(12, 49, 95, 20)
    $ok = New-Object System.Windows.Forms.Button
    $ok.Text = 'เพิ่มบัญชี'
    $ok.DialogResult = 'OK'
    $ok.SetBounds(140, 90, 80, 28)
    $cancel = New-Object System.Windows.Forms.Button
    $cancel.Text = 'ยกเลิก'
    $cancel.DialogResult = 'Cancel'
    $cancel.SetBounds(225, 90, 80, 28)
    $dialog.Controls.AddRange(@($nameLabel, $userName, $passwordLabel, $password, $ok, $cancel))
    $dialog.AcceptButton = $ok
    $dialog.CancelButton = $cancel
    if ($dialog.ShowDialog($form) -eq 'OK' -and $userName.Text.Trim()) {
        $who = $userName.Text.Trim()
        $secret = ConvertTo-SecureString $password.Text -AsPlainText -Force
        Invoke-Change {
            New-LocalUser -Name $who -Password $secret -PasswordNeverExpires -ErrorAction Stop | Out-Null
            $account.Text = $env:COMPUTERNAME + '\' + $who
        } ('เพิ่มบัญชี ' + $who)
    }
    $dialog.Dispose()
})

$form.add_Shown({ Update-Lists })
[void]$form.ShowDialog()
$form.Dispose()

if ($script:failed -eq 0) { exit 0 }
if ($script:done -gt 0) { exit 8 }
exit 1
